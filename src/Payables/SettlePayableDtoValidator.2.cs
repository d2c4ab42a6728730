/*
 * FluentValidation rules for a settlement request: Amount must be greater than zero, and
 * CashBankAccountId must not be empty, so Guid.Empty fails. The messages reuse the localization
 * keys the settlement service returns for the same cases.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using RenneVel.GeneralLedger.Localization;

namespace RenneVel.GeneralLedger.Payables;

public sealed class SettlePayableDtoValidator : AbstractValidator<SettlePayableDto>
{
    public SettlePayableDtoValidator(IStringLocalizer<GeneralLedgerResource> localizer)
    {
        RuleFor(x => x.Amount)
            .GreaterThan(0)
            .WithMessage(localizer["PayableSettlementMustBePositive"])
            .WithName("Amount");

        RuleFor(x => x.CashBankAccountId)
            .NotEmpty()
            .WithMessage(localizer["CashBankAccountRequired"])
            .WithName("CashBankAccountId");
    }
}
