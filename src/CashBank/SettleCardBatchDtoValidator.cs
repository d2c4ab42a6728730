using RenneVel.GeneralLedger.Localization;
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace RenneVel.GeneralLedger.CashBank;

/// <summary>
/// Validates <see cref="SettleCardBatchDto"/> — the settlement bank account and a positive
/// gross amount are required, and the fee must be non-negative and smaller than the gross.
/// </summary>
public sealed class SettleCardBatchDtoValidator : AbstractValidator<SettleCardBatchDto>
{
    public SettleCardBatchDtoValidator(IStringLocalizer<GeneralLedgerResource> localizer)
    {
        RuleFor(x => x.CashBankAccountId)
            .NotEmpty()
            .WithMessage(localizer["CashBankAccountRequired"])
            .WithName("CashBankAccountId");

        RuleFor(x => x.GrossAmount)
            .GreaterThan(decimal.Zero)
            .WithMessage(localizer["CashBankAmountMustBePositive"])
            .WithName("GrossAmount");

        // Both fee rules share one message, so the caller cannot tell a negative fee from a fee
        // that is too large.
        RuleFor(x => x.FeeAmount)
            .GreaterThanOrEqualTo(decimal.Zero)
            .WithMessage(localizer["CardSettlementFeeInvalid"])
            .WithName("FeeAmount");

        // A fee equal to the gross fails, so the net left after the fee is always above zero
        // (gross 100, fee 99.99 passes; fee 100 fails). This rule runs even when the gross rule
        // fails, so both errors can be reported together.
        RuleFor(x => x.FeeAmount)
            .LessThan(x => x.GrossAmount)
            .WithMessage(localizer["CardSettlementFeeInvalid"])
            .WithName("FeeAmount");
    }
}
