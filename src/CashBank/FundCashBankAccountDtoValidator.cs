/*
 * Rejects a funding request whose cash/bank account ID is empty or whose amount is not strictly
 * positive, reporting each failure with a localized message under a fixed property name.
 */
using RenneVel.GeneralLedger.Localization;
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace RenneVel.GeneralLedger.CashBank;

/// <summary>
/// Validates <see cref="FundCashBankAccountDto"/> — the cash/bank account and a positive
/// amount are required.
/// </summary>
public sealed class FundCashBankAccountDtoValidator : AbstractValidator<FundCashBankAccountDto>
{
    public FundCashBankAccountDtoValidator(IStringLocalizer<GeneralLedgerResource> localizer)
    {
        RuleFor(x => x.CashBankAccountId)
            .NotEmpty()
            .WithMessage(localizer["CashBankAccountRequired"])
            .WithName("CashBankAccountId");

        // GreaterThan excludes zero: an amount of 0 fails, while 0.01 passes.
        RuleFor(x => x.Amount)
            .GreaterThan(decimal.Zero)
            .WithMessage(localizer["CashBankAmountMustBePositive"])
            .WithName("Amount");
    }
}
