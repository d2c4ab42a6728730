/*
 * Estimates the allowance for doubtful insurance receivables from aging totals, and either returns
 * the estimate as a preview or posts the gap as a two-leg journal entry. Both public methods call
 * ComputeAsync. It finds the two parent accounts by identifier, fetches the aging report for the
 * as-of day, applies each bucket's rate and sums the allowance account's journal balance.
 * PostAsync posts only when the rounded increment is not zero, and the sign of the increment picks
 * the debit and credit sides. Failed lookups, a missing report, a rejected posting and thrown
 * exceptions all come back as failed ResultDto values that carry a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Journal;
using RenneVel.GeneralLedger.Localization;
using RenneVel.GeneralLedger.Reporting;
using FluentResults;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Volo.Abp.Domain.Repositories;

namespace RenneVel.GeneralLedger.Provisions;

/// <summary>
/// Accrual-basis allowance for doubtful receivables, driven by the insurance A/R aging.
/// Each aging bucket is multiplied by its rate to give the target allowance; the difference to the
/// accumulated allowance is posted as:
///   Dr  Bad Debt Expense
///   Cr  Allowance for Doubtful Claims
/// and released the other way round when the target falls below the accumulated allowance.
/// </summary>
[Authorize("GeneralLedger.Provisions.PostDoubtfulClaims")]
public class DoubtfulClaimsProvisionAppService : GeneralLedgerAppService, IDoubtfulClaimsProvisionAppService
{
    private readonly AccountManager _accountManager;
    private readonly IRepository<JournalEntity, Guid> _journalRepository;
    private readonly IAccountingReportAppService _reportAppService;
    private readonly IJournalAppService _journalAppService;
    private readonly IStringLocalizer<GeneralLedgerResource> _localizer;
    /// <summary>
    /// This is the smallest increment worth posting. Increment is already rounded to two decimals,
    /// so any nonzero value, such as 0.01 or -0.01, passes the check; only an exact 0.00 is
    /// skipped.
    /// </summary>
    private const decimal Epsilon = 0.01m;

    public DoubtfulClaimsProvisionAppService(AccountManager accountManager, IRepository<JournalEntity, Guid> journalRepository, IAccountingReportAppService reportAppService, IJournalAppService journalAppService, IStringLocalizer<GeneralLedgerResource> localizer)
    {
        _accountManager = accountManager;
        _journalRepository = journalRepository;
        _reportAppService = reportAppService;
        _journalAppService = journalAppService;
        _localizer = localizer;
    }

    /// <summary>
    /// This method only reads: it runs the same computation as PostAsync and returns its preview
    /// without writing anything. When the computation fails, only the first error message is passed
    /// on.
    /// </summary>
    public async Task<ResultDto<DoubtfulClaimsProvisionPreviewDto>> PreviewAsync(DoubtfulClaimsProvisionInput input)
    {
        try
        {
            var calc = await ComputeAsync(input);
            if (calc.IsFailed)
                return Result.Fail<DoubtfulClaimsProvisionPreviewDto>(calc.Errors.First().Message).ToResultDto();

            return Result.Ok(calc.Value.Preview).ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail<DoubtfulClaimsProvisionPreviewDto>(ex.Message).ToResultDto();
        }
    }

    /// <summary>
    /// Recomputes the estimate from the input, then posts one balanced entry for the gap between
    /// the target and the accumulated allowance.
    /// </summary>
    public async Task<ResultDto<DoubtfulClaimsProvisionResultDto>> PostAsync(DoubtfulClaimsProvisionInput input)
    {
        try
        {
            var calc = await ComputeAsync(input);
            if (calc.IsFailed)
                return Result.Fail<DoubtfulClaimsProvisionResultDto>(calc.Errors.First().Message).ToResultDto();

            var c = calc.Value;
            // Stays false when the increment rounds to zero, so the call still succeeds and
            // reports Posted = false with the computed figures.
            var posted = false;

            if (Math.Abs(c.Preview.Increment) >= Epsilon)
            {
                // The reference embeds the as-of date, so postings for the same date share one reference.
                var amount = Math.Abs(c.Preview.Increment);
                // SpecifyKind changes only the kind, not the value, so the posted date is midnight
                // of the same as-of day.
                var asOf = DateTime.SpecifyKind(c.Preview.AsOf, DateTimeKind.Utc);
                var referenceId = $"doubtful_provision_{c.Preview.AsOf:yyyyMMdd}";
                var notes = _localizer["DoubtfulClaimsProvisionNotes"];

                (Guid debitId, Guid creditId) = c.Preview.Increment > 0m
                    ? (c.BadDebtExpenseAccountId, c.AllowanceAccountId)   // raise  : Dr expense /  Cr allowance
                    : (c.AllowanceAccountId, c.BadDebtExpenseAccountId);  // release: Dr allowance / Cr expense

                // Both legs carry the same absolute amount, so the entry balances. For example, a
                // target of 1,200.00 and a current balance of 1,500.00 give an increment of
                // -300.00, which posts Dr allowance 300.00 and Cr expense 300.00.
                var legs = new List<CreateJournalDto>
                {
                    NewLeg(debitId, debit: amount, credit: null, date: asOf, referenceId: referenceId, notes: notes),
                    NewLeg(creditId, debit: null, credit: amount, date: asOf, referenceId: referenceId, notes: notes)
                };

                var post = await _journalAppService.CreateAsync(legs);
                // Errors may be null on a failed result, hence the null-conditional chain and the
                // fallback text.
                if (!post.IsSuccess)
                {
                    return Result.Fail<DoubtfulClaimsProvisionResultDto>(
                        post.Errors?.FirstOrDefault()?.Message ?? "Failed to post the provision.").ToResultDto();
                }
                posted = true;
            }

            return Result.Ok(new DoubtfulClaimsProvisionResultDto
            {
                AsOf = c.Preview.AsOf,
                TargetAllowance = c.Preview.TargetAllowance,
                CurrentAllowance = c.Preview.CurrentAllowance,
                Increment = c.Preview.Increment,
                Posted = posted
            }).ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail<DoubtfulClaimsProvisionResultDto>(ex.Message).ToResultDto();
        }
    }

    /// <summary>
    /// Shared estimate computation used by both preview and post so the two never drift. Returns the
    /// preview plus the two account ids needed to post.
    /// The expense and allowance roots are resolved by identifier.
    /// </summary>
    private async Task<Result<(DoubtfulClaimsProvisionPreviewDto Preview, Guid BadDebtExpenseAccountId, Guid AllowanceAccountId)>> ComputeAsync(DoubtfulClaimsProvisionInput input)
    {
        // A missing AsOf falls back to today's UTC date, and Date drops the time of day so that
        // the whole day is treated as one point.
        var asOf = (input.AsOf ?? DateTime.UtcNow).Date;

        // Both parent accounts are required; if either is missing, the method returns before the
        // aging report is requested.
        var badDebtParent = await _accountManager.GetParentAccountByIdentifierAsync("BadDebtExpense");
        if (badDebtParent.IsFailed)
            return Result.Fail<(DoubtfulClaimsProvisionPreviewDto, Guid, Guid)>(_localizer["BadDebtExpenseRootNotFound"].Value);

        var allowanceParent = await _accountManager.GetParentAccountByIdentifierAsync("AllowanceForDoubtfulClaims");
        if (allowanceParent.IsFailed)
            return Result.Fail<(DoubtfulClaimsProvisionPreviewDto, Guid, Guid)>(_localizer["AllowanceForDoubtfulClaimsRootNotFound"].Value);

        // The aging report is requested for the same as-of date that bounds the balance query
        // below, so the target and the current balance describe the same day.
        var aging = await _reportAppService.GetInsuranceArAgingAsync(new GetArAgingInput { AsOf = asOf });
        if (!aging.IsSuccess || aging.Value == null)
            return Result.Fail<(DoubtfulClaimsProvisionPreviewDto, Guid, Guid)>(_localizer["DoubtfulClaimsAgingUnavailable"].Value);

        var report = aging.Value;
        var buckets = new List<DoubtfulClaimsProvisionBucketDto>
        {
            MakeBucket("Current", report.TotalCurrent, input.CurrentRatePercent),
            MakeBucket("Days31To60", report.TotalDays31To60, input.Days31To60RatePercent),
            MakeBucket("Days61To90", report.TotalDays61To90, input.Days61To90RatePercent),
            MakeBucket("Over90", report.TotalOver90, input.Over90RatePercent)
        };
        // Sums the bucket provisions, which are already rounded. For example, 10,000 at 1 percent
        // plus 2,000 at 50 percent gives 100.00 + 1,000.00 = 1,100.00.
        var target = buckets.Sum(b => b.Provision);
        var allowanceId = allowanceParent.Value.Id;

        // Accumulated (net credit-normal) balance of this allowance, summed over postings up to the as-of day.
        var current = (await (await _journalRepository.GetQueryableAsync()).Where(j => j.AccountId == allowanceId && j.RequestDate < asOf.AddDays(1)).SumAsync(j => (decimal?)(j.Credit - j.Debit))).GetValueOrDefault();

        // All three figures are rounded to cents, and the increment is rounded from the unrounded
        // difference. For example, a target of 1,100.00 against a current balance of 800.00 gives
        // an increment of 300.00.
        var preview = new DoubtfulClaimsProvisionPreviewDto
        {
            AsOf = asOf,
            Buckets = buckets,
            TargetAllowance = Math.Round(target, 2),
            CurrentAllowance = Math.Round(current, 2),
            Increment = Math.Round(target - current, 2)
        };

        // The returned ids are the parent accounts themselves, and PostAsync posts its legs
        // directly against them.
        return Result.Ok((preview, badDebtParent.Value.Id, allowanceId));
    }

    /// <summary>
    /// The rate is a percentage, so 25 means a quarter; a base of 4,000.00 at 25 gives a provision
    /// of 1,000.00. Base is rounded for display, but the provision is computed from the unrounded
    /// amount.
    /// </summary>
    private static DoubtfulClaimsProvisionBucketDto MakeBucket(string name, decimal baseAmount, decimal ratePercent)
    {
        return new DoubtfulClaimsProvisionBucketDto
        {
            Bucket = name,
            Base = Math.Round(baseAmount, 2),
            RatePercent = ratePercent,
            Provision = Math.Round(baseAmount * ratePercent / 100m, 2)
        };
    }

    /// <summary>
    /// Builds one draft general-journal leg. The caller sets either debit or credit and leaves the
    /// other null; every leg gets the same fixed exchange rate, transaction type and entry type.
    /// </summary>
    private static CreateJournalDto NewLeg(Guid accountId, decimal? debit, decimal? credit, DateTime date, string referenceId, string notes)
    {
        return new CreateJournalDto
        {
            AccountId = accountId,
            RequestDate = date,
            Debit = debit,
            Credit = credit,
            Notes = notes,
            ReferenceId = referenceId,
            ExchangeRate = 0,
            TransactionType = TransactionTypeEnum.Commercial,
            EntryType = EntryTypeEnum.GeneralJournal,
            Status = JournalStatusEnum.Draft
        };
    }
}
