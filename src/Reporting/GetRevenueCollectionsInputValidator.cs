/*
 * Applies the same check to revenue-collections requests: DateFrom must be on or before DateTo, or
 * a localized error is attached to DateFrom, so a same-day range is accepted.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using RenneVel.GeneralLedger.Localization;

namespace RenneVel.GeneralLedger.Reporting;

public sealed class GetRevenueCollectionsInputValidator : AbstractValidator<GetRevenueCollectionsInput>
{
    public GetRevenueCollectionsInputValidator(IStringLocalizer<GeneralLedgerResource> localizer)
    {
        RuleFor(x => x.DateFrom)
            .LessThanOrEqualTo(x => x.DateTo)
            .WithName(nameof(GetRevenueCollectionsInput.DateFrom))
            .WithMessage(localizer["ErrorCode:GeneralLedger:610"]);
    }
}
