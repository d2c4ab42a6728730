/*
 * Rejects a payable settlement whose amount is zero or negative, or whose cash or bank account id
 * is empty, and reports each failure with a localized message.
 */
using RenneVel.GeneralLedger.Localization;
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace RenneVel.GeneralLedger.Payables;

public sealed class SettlePayableDtoValidator : AbstractValidator<SettlePayableDto>
{
    public SettlePayableDtoValidator(IStringLocalizer<GeneralLedgerResource> localizer)
    {
        // The check is strict, so an amount of 0.00 fails and 0.01 passes.
        RuleFor(x => x.Amount)
            .GreaterThan(0m)
            .WithMessage(localizer["PayableSettlementMustBePositive"])
            .WithName("Amount");

        RuleFor(x => x.CashBankAccountId)
            .NotEmpty()
            .WithMessage(localizer["CashBankAccountRequired"])
            .WithName("CashBankAccountId");
    }
}
