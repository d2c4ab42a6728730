/*
 * Checks a manual journal request before it is accepted: the request date must be set, there must
 * be at least two lines, positive debits must total the same as positive credits and more than
 * zero, and each line must be non-null, name an account and carry a positive amount on exactly one
 * side. Balance is judged over the whole list while the one-side rule is judged per line, so one
 * request can fail both.
 */
using System.Collections.Generic;
using FluentValidation;
using Microsoft.Extensions.Localization;
using RenneVel.GeneralLedger.Localization;

namespace RenneVel.GeneralLedger.Journal;

public sealed class ManualJournalInputValidator : AbstractValidator<ManualJournalInput>
{
    public ManualJournalInputValidator(IStringLocalizer<GeneralLedgerResource> localizer)
    {
        RuleFor(x => x.RequestDate)
            .NotEqual(default(System.DateTime))
            .WithMessage(localizer["Required"])
            .WithName(nameof(ManualJournalInput.RequestDate));

        RuleFor(x => x.Lines)
            .NotNull()
            .Must(x => x != null && x.Count >= 2)
            .WithMessage(localizer["ManualJournalAtLeastTwoLines"])
            .WithName(nameof(ManualJournalInput.Lines));

        // Validate that total debits equal total credits and are greater than zero
        RuleFor(x => x.Lines)
            .NotNull()
            .Must(BeBalancedAndPositive)
            .WithMessage(localizer["ManualJournalNotBalanced"])
            .WithName(nameof(ManualJournalInput.Lines));

        RuleForEach(x => x.Lines)
            .NotNull()
            .ChildRules(line =>
            {
                line.RuleFor(l => l.AccountId)
                    .NotEqual(System.Guid.Empty)
                    .WithMessage(localizer["Required"])
                    .WithName(nameof(ManualJournalLineInput.AccountId));

                // Each line must have EITHER Debit>0 OR Credit>0 (exact XOR, no mixed lines)
                line.RuleFor(l => l)
                    .Must(HaveExactlyOneOfDebitOrCredit)
                    .WithMessage(localizer["ManualJournalLineDebitXorCredit"])
                    .WithName(nameof(ManualJournalLineInput));
            });
    }

    private static bool BeBalancedAndPositive(List<ManualJournalLineInput> lines)
    {
        if (lines == null) return false;
        // Only amounts above zero are summed, so null, zero or negative entries drop out; debits
        // of 100 against credits of 60 and 40 give 100 == 100 and pass, while lines with only zero
        // amounts fail because debits total 0.
        var totalDebits  = System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(lines, x => x.Debit.HasValue && x.Debit.Value > 0),  x => x.Debit!.Value);
        var totalCredits = System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(lines, x => x.Credit.HasValue && x.Credit.Value > 0), x => x.Credit!.Value);
        return totalDebits > 0 && totalDebits == totalCredits;
    }

    /// <summary>Exactly one of Debit or Credit must be > 0 per line (XOR). Mixed lines (both >0) are invalid.</summary>
    private static bool HaveExactlyOneOfDebitOrCredit(ManualJournalLineInput line)
    {
        if (line == null) return false;
        bool hasD = line.Debit.HasValue && line.Debit.Value > 0;
        bool hasC = line.Credit.HasValue && line.Credit.Value > 0;
        // Debit 50 with credit null or 0 passes; debit and credit both 50, or neither above zero,
        // fails.
        return hasD ^ hasC;
    }
}
