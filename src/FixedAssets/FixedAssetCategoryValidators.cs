/*
 * FluentValidation rules for the create and update inputs, which hold the same two rules: Name
 * must not be empty and DefaultUsefulLifeMonths must be above zero. Each failure reports a message
 * taken from the GeneralLedger localizer.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using RenneVel.GeneralLedger.Localization;

namespace RenneVel.GeneralLedger.FixedAssets;

public sealed class CreateFixedAssetCategoryDtoValidator : AbstractValidator<CreateFixedAssetCategoryDto>
{
    public CreateFixedAssetCategoryDtoValidator(IStringLocalizer<GeneralLedgerResource> localizer)
    {
        // NotEmpty rejects null, empty and whitespace-only names; the message key is given "Name"
        // for both of its format arguments.
        RuleFor(x => x.Name)
            .NotEmpty()
            .WithMessage(localizer["ErrorCode:GeneralLedger:412", "Name", "Name"])
            .WithName("Name");

        // GreaterThan(0) rejects zero and negative values, so 0 fails and 12 passes.
        RuleFor(x => x.DefaultUsefulLifeMonths)
            .GreaterThan(0)
            .WithMessage(localizer["FixedAssetUsefulLifeMustBePositive"]);
    }
}

public sealed class UpdateFixedAssetCategoryDtoValidator : AbstractValidator<UpdateFixedAssetCategoryDto>
{
    public UpdateFixedAssetCategoryDtoValidator(IStringLocalizer<GeneralLedgerResource> localizer)
    {
        RuleFor(x => x.Name)
            .NotEmpty()
            .WithMessage(localizer["ErrorCode:GeneralLedger:412", "Name", "Name"])
            .WithName("Name");

        // Same bound as on create, so an update cannot set the useful life to zero or below.
        RuleFor(x => x.DefaultUsefulLifeMonths)
            .GreaterThan(0)
            .WithMessage(localizer["FixedAssetUsefulLifeMustBePositive"]);
    }
}
