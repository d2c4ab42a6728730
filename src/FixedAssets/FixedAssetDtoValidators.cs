/*
 * FluentValidation rules for fixed-asset create and update requests, where each failing rule
 * reports its own localized message. The create validator checks identity, category, money and
 * life fields, plus a conditional cash/bank account. The update validator checks only name and
 * category.
 */
using RenneVel.GeneralLedger.Localization;
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace RenneVel.GeneralLedger.FixedAssets;

public sealed class CreateFixedAssetDtoValidator : AbstractValidator<CreateFixedAssetDto>
{
    /// <summary>
    /// Structural checks for a fixed-asset create request. A cash/bank account
    /// is required when the asset is funded from cash or bank.
    /// </summary>
    public CreateFixedAssetDtoValidator(IStringLocalizer<GeneralLedgerResource> localizer)
    {
        // The shared 412 message is formatted with the field name passed twice.
        RuleFor(x => x.Code)
            .NotEmpty()
            .WithMessage(localizer["ErrorCode:GeneralLedger:412", "Code", "Code"])
            .WithName("Code");

        RuleFor(x => x.Name)
            .NotEmpty()
            .WithMessage(localizer["ErrorCode:GeneralLedger:412", "Name", "Name"])
            .WithName("Name");

        RuleFor(x => x.CategoryId)
            .NotEmpty()
            .WithMessage(localizer["FixedAssetCategoryRequired"]);

        RuleFor(x => x.Cost)
            .GreaterThan(0m)
            .WithMessage(localizer["FixedAssetCostMustBePositive"]);

        RuleFor(x => x.SalvageValue)
            .GreaterThanOrEqualTo(0m)
            .WithMessage(localizer["FixedAssetSalvageMustBeNonNegative"]);

        // Together with the rule above, this keeps salvage in the range from 0 up to but excluding
        // Cost; for example, Cost 1000 with salvage 1000 fails.
        RuleFor(x => x.SalvageValue)
            .LessThan(x => x.Cost)
            .WithMessage(localizer["FixedAssetSalvageMustBeLessThanCost"]);

        RuleFor(x => x.UsefulLifeMonths)
            .GreaterThan(0)
            .WithMessage(localizer["FixedAssetUsefulLifeMustBePositive"]);

        // The condition covers only NotNull, so for any other funding source a null account
        // passes.
        RuleFor(x => x.CashBankAccountId)
            .NotNull()
            .When(x => x.FundingSource == FixedAssetFundingSourceEnum.CashBank)
            .WithMessage(localizer["FixedAssetCashBankAccountRequired"]);
    }
}

/// <summary>
/// Code, cost, salvage and useful life are not checked on update.
/// </summary>
public sealed class UpdateFixedAssetDtoValidator : AbstractValidator<UpdateFixedAssetDto>
{
    public UpdateFixedAssetDtoValidator(IStringLocalizer<GeneralLedgerResource> localizer)
    {
        RuleFor(x => x.Name)
            .NotEmpty()
            .WithMessage(localizer["ErrorCode:GeneralLedger:412", "Name", "Name"])
            .WithName("Name");

        RuleFor(x => x.CategoryId)
            .NotEmpty()
            .WithMessage(localizer["FixedAssetCategoryRequired"]);
    }
}
