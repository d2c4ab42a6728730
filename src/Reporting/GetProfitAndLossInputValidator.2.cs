/*
 * Rejects a profit-and-loss request whose start date is later than its end date, and reports the
 * localized message under the name DateFrom.
 */
using RenneVel.GeneralLedger.Localization;
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace RenneVel.GeneralLedger.Reporting;

public sealed class GetProfitAndLossInputValidator : AbstractValidator<GetProfitAndLossInput>
{
    public GetProfitAndLossInputValidator(IStringLocalizer<GeneralLedgerResource> localizer)
    {
        RuleFor(x => x.DateFrom).LessThanOrEqualTo(x => x.DateTo).WithMessage(localizer["ErrorCode:GeneralLedger:610"]).WithName("DateFrom");
    }
}
