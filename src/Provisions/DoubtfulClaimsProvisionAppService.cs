/*
 * Computes a doubtful-claims allowance from the insurance receivables aging and, when asked, posts
 * its difference from the booked allowance as a two-leg journal entry. PreviewAsync and PostAsync
 * both run ComputeAsync, which looks up the bad-debt expense and allowance parent accounts,
 * applies a percentage rate to each of four aging buckets, sums them into a target, and reads the
 * allowance account's net credit balance from the journal repository. PreviewAsync returns only
 * that calculation, while PostAsync also posts when the rounded increment is large enough.
 * Failures, including thrown exceptions, come back as failed ResultDto values instead of
 * propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Journal;
using RenneVel.GeneralLedger.Reporting;
using RenneVel.GeneralLedger.Localization;
using FluentResults;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Volo.Abp.Domain.Repositories;

namespace RenneVel.GeneralLedger.Provisions;

/// <summary>
/// Doubtful-claims provision. Computes the allowance the receivables aging
/// says should stand, and can post the change against the allowance account.
/// </summary>
[Authorize("GeneralLedger.Provisions.PostDoubtfulClaims")]
public class DoubtfulClaimsProvisionAppService
    : GeneralLedgerAppService, IDoubtfulClaimsProvisionAppService
{
    /// <summary>
    /// Smallest change in the allowance, in absolute value, that gets posted.
    /// </summary>
    private const decimal Epsilon = 0.01m;

    private readonly AccountManager _accountManager;
    private readonly IRepository<JournalEntity, Guid> _journalRepository;
    private readonly IAccountingReportAppService _reportAppService;
    private readonly IJournalAppService _journalAppService;
    private readonly IStringLocalizer<GeneralLedgerResource> _localizer;

    public DoubtfulClaimsProvisionAppService(
        AccountManager accountManager,
        IRepository<JournalEntity, Guid> journalRepository,
        IAccountingReportAppService reportAppService,
        IJournalAppService journalAppService,
        IStringLocalizer<GeneralLedgerResource> localizer)
    {
        _accountManager = accountManager;
        _journalRepository = journalRepository;
        _reportAppService = reportAppService;
        _journalAppService = journalAppService;
        _localizer = localizer;
    }

    public async Task<ResultDto<DoubtfulClaimsProvisionPreviewDto>> PreviewAsync(DoubtfulClaimsProvisionInput input)
    {
        try
        {
            var calc = await ComputeAsync(input);
            // Only the first error message is passed on, and every failure path in ComputeAsync
            // returns a single message.
            if (calc.IsFailed)
                return Result.Fail<DoubtfulClaimsProvisionPreviewDto>(calc.Errors.First().Message).ToResultDto();
            return Result.Ok(calc.Value.Preview).ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail<DoubtfulClaimsProvisionPreviewDto>(ex.Message).ToResultDto();
        }
    }

    public async Task<ResultDto<DoubtfulClaimsProvisionResultDto>> PostAsync(DoubtfulClaimsProvisionInput input)
    {
        try
        {
            var calc = await ComputeAsync(input);
            if (calc.IsFailed)
                return Result.Fail<DoubtfulClaimsProvisionResultDto>(calc.Errors.First().Message).ToResultDto();

            var (preview, expenseRootId, allowanceId) = calc.Value;
            var posted = false;

            // Increment is already rounded to two places, so a change under one cent is not
            // posted; Posted then stays false, but the result still reports the target, current
            // and increment.
            if (Math.Abs(preview.Increment) >= Epsilon)
            {
                // The sign of the increment picks the direction below, so both legs carry the
                // absolute amount: a target of 1,200.00 against a current 1,500.00 gives -300.00,
                // so 300.00 is debited to the allowance and credited to expense.
                var amount = Math.Abs(preview.Increment);
                // Marks the kind as UTC without shifting the value, whatever kind the input date
                // had.
                var asOf = DateTime.SpecifyKind(preview.AsOf, DateTimeKind.Utc);
                // The reference comes from the as-of day alone, so postings made for the same day
                // share one reference id.
                var referenceId = $"doubtful_provision_{preview.AsOf:yyyyMMdd}";
                var notes = _localizer["DoubtfulClaimsProvisionNotes"].Value;

                // Topping up: DR Bad-Debt Expense, CR Allowance.
                // Reversing:  DR Allowance, CR Bad-Debt Expense.
                var (debitId, creditId) = preview.Increment > 0
                    ? (expenseRootId, allowanceId)
                    : (allowanceId, expenseRootId);

                // The two legs carry the same amount on opposite sides, which keeps the entry
                // balanced.
                var legs = new List<CreateJournalDto>
                {
                    NewLeg(debitId, amount, null, asOf, referenceId, notes),
                    NewLeg(creditId, null, amount, asOf, referenceId, notes)
                };

                // Both legs go to the journal service in one call; on failure Posted is never set,
                // and the service's first message or a fixed fallback is returned.
                var post = await _journalAppService.CreateAsync(legs);
                if (!post.IsSuccess)
                    return Result.Fail<DoubtfulClaimsProvisionResultDto>(
                        post.Errors?.FirstOrDefault()?.Message ?? "Failed to post the provision.").ToResultDto();
                posted = true;
            }

            var result = new DoubtfulClaimsProvisionResultDto
            {
                AsOf = preview.AsOf,
                TargetAllowance = preview.TargetAllowance,
                CurrentAllowance = preview.CurrentAllowance,
                Increment = preview.Increment,
                Posted = posted
            };
            return Result.Ok(result).ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail<DoubtfulClaimsProvisionResultDto>(ex.Message).ToResultDto();
        }
    }

    private async Task<Result<(DoubtfulClaimsProvisionPreviewDto Preview, Guid ExpenseRootId, Guid AllowanceId)>> ComputeAsync(
        DoubtfulClaimsProvisionInput input)
    {
        // A missing AsOf falls back to today in UTC, and the time is dropped in both cases, so the
        // aging and the reference use a whole day.
        var asOf = (input.AsOf ?? DateTime.UtcNow).Date;

        var expenseRoot = await _accountManager.GetParentAccountByIdentifierAsync("BadDebtExpense");
        if (expenseRoot.IsFailed)
            return Result.Fail(_localizer["BadDebtExpenseRootNotFound"].Value);

        var allowanceRoot = await _accountManager.GetParentAccountByIdentifierAsync("AllowanceForDoubtfulClaims");
        if (allowanceRoot.IsFailed)
            return Result.Fail(_localizer["AllowanceForDoubtfulClaimsRootNotFound"].Value);

        // The aging is asked for the same day the preview reports, so the buckets and the as-of
        // date match.
        var aging = await _reportAppService.GetInsuranceArAgingAsync(new GetArAgingInput { AsOf = asOf });
        if (!aging.IsSuccess || aging.Value == null)
            return Result.Fail(_localizer["DoubtfulClaimsAgingUnavailable"].Value);

        var report = aging.Value;
        // The bucket names and order are fixed here, and each rate comes from the input as a
        // percentage, not a fraction.
        var buckets = new List<DoubtfulClaimsProvisionBucketDto>
        {
            MakeBucket("Current",     report.TotalCurrent,    input.CurrentRatePercent),
            MakeBucket("Days31To60",  report.TotalDays31To60, input.Days31To60RatePercent),
            MakeBucket("Days61To90",  report.TotalDays61To90, input.Days61To90RatePercent),
            MakeBucket("Over90",      report.TotalOver90,     input.Over90RatePercent)
        };
        // The target sums bucket provisions that are each already rounded, so it can differ by a
        // cent or so from rounding the total of unrounded products.
        var targetAllowance = buckets.Sum(b => b.Provision);

        var allowanceId = allowanceRoot.Value.Id;
        // The balance query takes every journal line on the allowance account dated up to the
        // end of the as-of day, the same day the aging is read for.
        var queryable = await _journalRepository.GetQueryableAsync();

        // Net credit balance on the allowance account (credits - debits).
        var currentAllowance = await queryable
            .Where(j => j.AccountId == allowanceId && j.RequestDate < asOf.AddDays(1))
            .SumAsync(j => (decimal?)(j.Credit - j.Debit));

        // The sum is cast to nullable so that an account with no journal lines comes back as null
        // instead of failing, and that case counts as a zero balance.
        var currentAllowanceValue = currentAllowance ?? 0m;

        // Example: 10,000.00 current at 1% and 2,000.00 over 90 days at 50% give a target of
        // 100.00 + 1,000.00 = 1,100.00, and against a booked 800.00 the increment is +300.00, a
        // top-up.
        var preview = new DoubtfulClaimsProvisionPreviewDto
        {
            AsOf = asOf,
            Buckets = buckets,
            TargetAllowance = decimal.Round(targetAllowance, 2),
            CurrentAllowance = decimal.Round(currentAllowanceValue, 2),
            Increment = decimal.Round(targetAllowance - currentAllowanceValue, 2)
        };

        return Result.Ok((preview, expenseRoot.Value.Id, allowanceId));
    }

    /// <summary>
    /// Provision is the base times the rate over 100, rounded to two places: a base of 2,345.67 at
    /// 3.5% gives 82.09845, stored as 82.10, while exact midpoints such as 0.125 go to the even
    /// 0.12.
    /// </summary>
    private static DoubtfulClaimsProvisionBucketDto MakeBucket(string name, decimal baseAmount, decimal ratePercent) => new()
    {
        Bucket = name,
        Base = decimal.Round(baseAmount, 2),
        RatePercent = ratePercent,
        Provision = decimal.Round(baseAmount * ratePercent / 100m, 2)
    };

    /// <summary>
    /// Builds one approved manual journal line on the head-office branch; callers set exactly one
    /// of debit or credit, and both legs share the date, reference and notes.
    /// </summary>
    private static CreateJournalDto NewLeg(
        Guid accountId, decimal? debit, decimal? credit, DateTime date, string referenceId, string notes)
        => new()
        {
            AccountId = accountId,
            RequestDate = date,
            Debit = debit,
            Credit = credit,
            Notes = notes,
            ReferenceId = referenceId,
            ExchangeRate = 0m,
            TransactionType = TransactionTypeEnum.Manual,
            EntryType = EntryTypeEnum.DoubtfulClaimsProvision,
            Status = JournalStatusEnum.Approved,
            UseHeadOfficeBranch = true
        };
}
