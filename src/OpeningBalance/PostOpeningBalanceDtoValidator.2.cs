/*
 * Rejects a posting request whose cutover date is unset, whose line list is null or empty, or
 * whose Capital or Retained Earnings amount is negative.
 */
using System;
using FluentValidation;
using Microsoft.Extensions.Localization;
using RenneVel.GeneralLedger.Localization;

namespace RenneVel.GeneralLedger.OpeningBalance;

public sealed class PostOpeningBalanceDtoValidator : AbstractValidator<PostOpeningBalanceDto>
{
    public PostOpeningBalanceDtoValidator(IStringLocalizer<GeneralLedgerResource> localizer)
    {
        // default(DateTime) is the value left when no cutover date is supplied.
        RuleFor(x => x.CutoverDate)
            .Must(d => d != default(DateTime))
            .WithMessage(localizer["OpeningBalanceCutoverDateRequired"]);

        RuleFor(x => x.Lines)
            .NotEmpty()
            .WithMessage(localizer["OpeningBalanceNoLines"]);

        // Zero is allowed; that side then gets no split leg.
        RuleFor(x => x.CapitalAmount).GreaterThanOrEqualTo(0).WithMessage(localizer["OpeningBalanceEquitySplitNegative"]);
        RuleFor(x => x.RetainedEarningsAmount).GreaterThanOrEqualTo(0).WithMessage(localizer["OpeningBalanceEquitySplitNegative"]);
    }
}
