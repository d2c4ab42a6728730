/*
 * Checks a disposal request and ties the need for a receiving account to the amount of sale
 * proceeds.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using RenneVel.GeneralLedger.Localization;

namespace RenneVel.GeneralLedger.FixedAssets;

public sealed class DisposeFixedAssetDtoValidator : AbstractValidator<DisposeFixedAssetDto>
{
    public DisposeFixedAssetDtoValidator(IStringLocalizer<GeneralLedgerResource> localizer)
    {
        RuleFor(x => x.ProceedsAmount).GreaterThanOrEqualTo(0m).WithMessage(localizer["FixedAssetProceedsMustBeNonNegative"]);

        // Zero proceeds need no account, but 250 does; a negative amount fails the first rule and
        // skips this one.
        RuleFor(x => x.ProceedsCashBankAccountId)
            .NotNull()
            .When(x => x.ProceedsAmount > 0)
            .WithMessage(localizer["FixedAssetProceedsAccountRequired"]);
    }
}
