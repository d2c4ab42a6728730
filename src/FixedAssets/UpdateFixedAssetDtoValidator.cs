/*
 * Checks edits to an existing asset with a narrower rule set than creation, leaving cost, salvage
 * value, useful life and funding unchecked.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using RenneVel.GeneralLedger.Localization;

namespace RenneVel.GeneralLedger.FixedAssets;

public sealed class UpdateFixedAssetDtoValidator : AbstractValidator<UpdateFixedAssetDto>
{
    public UpdateFixedAssetDtoValidator(IStringLocalizer<GeneralLedgerResource> localizer)
    {
        RuleFor(x => x.Name).NotEmpty().WithMessage(localizer["ErrorCode:GeneralLedger:412", "Name", "Name"]).WithName("Name");
        RuleFor(x => x.CategoryId).NotEmpty().WithMessage(localizer["FixedAssetCategoryRequired"]);

        // Same bounds as creation: 0 is rejected, 100 is accepted.
        RuleFor(x => x.AnnualRatePercent)
            .GreaterThan(0m)
            .WithMessage(localizer["FixedAssetAnnualRatePercentOutOfRange"]);
        RuleFor(x => x.AnnualRatePercent)
            .LessThanOrEqualTo(100m)
            .WithMessage(localizer["FixedAssetAnnualRatePercentOutOfRange"]);
    }
}
