/*
 * Checks a new fixed asset request with independent rules on the same request, so each rule that
 * fails adds its own localized message instead of stopping at the first failure.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using RenneVel.GeneralLedger.Localization;

namespace RenneVel.GeneralLedger.FixedAssets;

public sealed class CreateFixedAssetDtoValidator : AbstractValidator<CreateFixedAssetDto>
{
    public CreateFixedAssetDtoValidator(IStringLocalizer<GeneralLedgerResource> localizer)
    {
        RuleFor(x => x.Code).NotEmpty().WithMessage(localizer["ErrorCode:GeneralLedger:412", "Code", "Code"]).WithName("Code");
        RuleFor(x => x.Name).NotEmpty().WithMessage(localizer["ErrorCode:GeneralLedger:412", "Name", "Name"]).WithName("Name");
        // NotEmpty also rejects a default value, so an unset identifier fails as well as a null
        // one.
        RuleFor(x => x.CategoryId).NotEmpty().WithMessage(localizer["FixedAssetCategoryRequired"]);
        RuleFor(x => x.Cost).GreaterThan(0m).WithMessage(localizer["FixedAssetCostMustBePositive"]);
        RuleFor(x => x.SalvageValue).GreaterThanOrEqualTo(0m).WithMessage(localizer["FixedAssetSalvageMustBeNonNegative"]);
        // Compares against the same request's Cost, so equal values fail: cost 1000 with salvage
        // 1000 is rejected, while salvage 999 passes.
        RuleFor(x => x.SalvageValue).LessThan(x => x.Cost).WithMessage(localizer["FixedAssetSalvageMustBeLessThanCost"]);
        RuleFor(x => x.UsefulLifeMonths).GreaterThan(0).WithMessage(localizer["FixedAssetUsefulLifeMustBePositive"]);

        // The When condition gates only this NotNull check, so other funding sources may leave the
        // account null.
        RuleFor(x => x.CashBankAccountId)
            .NotNull()
            .When(x => x.FundingSource == FixedAssetFundingSourceEnum.CashBank)
            .WithMessage(localizer["FixedAssetCashBankAccountRequired"]);

        // Two rules share one message to form the range: 0 fails the first, 150 fails the second,
        // and 100 passes.
        RuleFor(x => x.AnnualRatePercent)
            .GreaterThan(0m)
            .WithMessage(localizer["FixedAssetAnnualRatePercentOutOfRange"]);
        RuleFor(x => x.AnnualRatePercent)
            .LessThanOrEqualTo(100m)
            .WithMessage(localizer["FixedAssetAnnualRatePercentOutOfRange"]);
    }
}
