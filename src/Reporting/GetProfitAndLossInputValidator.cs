/*
 * Rejects a profit-and-loss report request whose start date falls after its end date, reporting a
 * localized error under DateFrom; equal dates pass.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using RenneVel.GeneralLedger.Localization;

namespace RenneVel.GeneralLedger.Reporting;

public sealed class GetProfitAndLossInputValidator : AbstractValidator<GetProfitAndLossInput>
{
    public GetProfitAndLossInputValidator(IStringLocalizer<GeneralLedgerResource> localizer)
    {
        RuleFor(x => x.DateFrom)
            .LessThanOrEqualTo(x => x.DateTo)
            .WithName(nameof(GetProfitAndLossInput.DateFrom))
            .WithMessage(localizer["ErrorCode:GeneralLedger:610"]);
    }
}
