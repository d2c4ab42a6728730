/*
 * Validates a request to post opening balances. The cutover date must be set, at least one line
 * must be present, and the capital and retained-earnings amounts may be zero but not negative.
 * Each failure message comes from the localized resource.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using RenneVel.GeneralLedger.Localization;

namespace RenneVel.GeneralLedger.OpeningBalance;

public sealed class PostOpeningBalanceDtoValidator : AbstractValidator<PostOpeningBalanceDto>
{
    public PostOpeningBalanceDtoValidator(IStringLocalizer<GeneralLedgerResource> localizer)
    {
        // A cutover date left at its type's default value counts as not supplied.
        RuleFor(x => x.CutoverDate)
            .Must(d => d != default)
            .WithMessage(localizer["OpeningBalanceCutoverDateRequired"])
            .WithName("CutoverDate");

        RuleFor(x => x.Lines)
            .NotEmpty()
            .WithMessage(localizer["OpeningBalanceNoLines"])
            .WithName("Lines");

        // Equity split amounts must not be negative.
        RuleFor(x => x.CapitalAmount)
            .GreaterThanOrEqualTo(0)
            .WithMessage(localizer["OpeningBalanceEquitySplitNegative"]);

        RuleFor(x => x.RetainedEarningsAmount)
            .GreaterThanOrEqualTo(0)
            .WithMessage(localizer["OpeningBalanceEquitySplitNegative"]);
    }
}
