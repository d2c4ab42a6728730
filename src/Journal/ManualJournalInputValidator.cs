/*
 * Validates a manual journal request: the request date must be set, there must be at least two
 * lines, and the positive debit and credit totals must match. Each line needs a non-empty account
 * and exactly one positive amount. FluentValidation keeps running the other rules after one fails,
 * so a single bad request can return several localized messages. The two static helpers hold the
 * amount checks for the list rule and the per-line rule.
 */
using RenneVel.GeneralLedger.Localization;
using FluentValidation;
using Melteria.Shared.Localization;

using Microsoft.Extensions.Localization;

namespace RenneVel.GeneralLedger.Journal;

public sealed class ManualJournalInputValidator : AbstractValidator<ManualJournalInput>
{
    public ManualJournalInputValidator(IStringLocalizer<GeneralLedgerResource> localizer)
    {
        RuleFor(x => x.RequestDate)
            .NotEqual(default(DateTime))
            .WithMessage(localizer["Required"])
            .WithName(nameof(ManualJournalInput.RequestDate));

        RuleFor(x => x.Lines)
            .NotNull()
            .Must(x => x is not null && x.Count >= 2)
            .WithMessage(localizer["ManualJournalAtLeastTwoLines"])
            .WithName(nameof(ManualJournalInput.Lines));

        RuleFor(x => x.Lines)
            .NotNull()
            .Must(BeBalancedAndPositive)
            .WithMessage(localizer["ManualJournalNotBalanced"])
            .WithName(nameof(ManualJournalInput.Lines));

        RuleForEach(x => x.Lines).NotNull().ChildRules(line =>
        {
            line.RuleFor(l => l.AccountId)
                .NotEqual(Guid.Empty)
                .WithMessage(localizer["Required"])
                .WithName(nameof(ManualJournalLineInput.AccountId));

            line.RuleFor(l => l)
                .Must(HaveExactlyOneOfDebitOrCredit)
                .WithMessage(localizer["ManualJournalLineDebitXorCredit"])
                .WithName(nameof(ManualJournalLineInput));
        });
    }

    private static bool BeBalancedAndPositive(List<ManualJournalLineInput>? lines)
    {
        if (lines is null) return false;
        // Only positive amounts count, so zero or negative values drop out; for example, debits
        // 100 and 0 against credit 100 give totals of 100 and 100.
        var totalDebit = lines.Where(x => x.Debit.HasValue && x.Debit.Value > 0).Sum(x => x.Debit!.Value);
        var totalCredit = lines.Where(x => x.Credit.HasValue && x.Credit.Value > 0).Sum(x => x.Credit!.Value);
        // Requiring a positive debit total rejects a list where every amount is empty or
        // non-positive, even though 0 equals 0.
        return totalDebit > 0 && totalDebit == totalCredit;
    }

    private static bool HaveExactlyOneOfDebitOrCredit(ManualJournalLineInput line)
    {
        if (line is null) return false;
        bool hasDebit = line.Debit.HasValue && line.Debit.Value > 0;
        bool hasCredit = line.Credit.HasValue && line.Credit.Value > 0;
        // Exclusive or: debit 50 with credit null passes, but both set to 50 or both empty fail.
        return hasDebit ^ hasCredit;
    }
}
