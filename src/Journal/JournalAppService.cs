/*
 * Validates and posts batches of journal rows and serves journal reads through the journal
 * manager. Every create path funnels into PostAsync, which takes a balance rule as a delegate: the
 * period lock runs first, then exchange-rate, side and sign checks, then amounts are recomputed
 * before the balance test. Rows are then stamped with dimensions, turned into entities with fresh
 * ids and saved as one list. Validation failures throw UserFriendlyException with a localized
 * error code, while a failed save comes back as a failed ResultDto.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using RenneVel.GeneralLedger.Localization;
using FluentResults;
using Melteria.Masterdata.Extensions;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenneVel.GeneralLedger.Journal
{
    /// <summary>
    /// This policy covers every public method; the Create action also needs the stricter
    /// permission.
    /// </summary>
    [Authorize("GeneralLedger.Journals")]
    public class JournalAppService : ApplicationService, IJournalAppService
    {
        private readonly IJournalManager JournalManager;
        private IStringLocalizer<GeneralLedgerResource> Localizer;

        public JournalAppService(IJournalManager journalManager, IStringLocalizer<GeneralLedgerResource> localizer)
        {
            JournalManager = journalManager;
            Localizer = localizer;
        }

        public async Task<ResultDto<JournalDto>> GetAsync(Guid id)
        {
            var result = await JournalManager.GetAsync(id);
            return Result.Ok(result.Value.ToJournalDto()).ToResultDto();
        }

        public Task<ResultDto<PagedResultDto<JournalDto>>> GetListAsync(JournalGetListDto input)
            => GetListWithoutCallerAuthorizationAsync(input);

        /// <summary>
        /// The count runs before sorting and paging, so TotalCount is every filtered match, not
        /// just the rows on this page.
        /// </summary>
        internal async Task<ResultDto<PagedResultDto<JournalDto>>> GetListWithoutCallerAuthorizationAsync(JournalGetListDto input)
        {
            var filteredQueryResult = await JournalManager.CreateFilteredQuery(input.ToJournalCreateFilteredQueryArgs());
            var filteredQuery = filteredQueryResult.Value;

            var totalCount = await AsyncExecuter.CountAsync(filteredQuery);

            filteredQuery = filteredQuery.ApplySorting(input.Sorting);
            filteredQuery = filteredQuery.ApplyPaging(skipCount: input.SkipCount, maxResultCount: input.MaxResultCount);

            var entities = await AsyncExecuter.ToListAsync(filteredQuery);
            PagedResultDto<JournalDto> resultDto = new();
            resultDto.Items = entities.Select(x => x.ToJournalDto()).ToList();
            resultDto.TotalCount = totalCount;
            return Result.Ok(resultDto).ToResultDto();
        }

        [Authorize("GeneralLedger.Journals.Create")]
        public Task<ResultDto<List<JournalDto>>> CreateAsync(List<CreateJournalDto> input)
        {
            // The public path forces KeepDimensions off on each non-null row, while
            // CreateWithoutCallerAuthorizationAsync passes rows through unchanged.
            foreach (var item in input ?? new List<CreateJournalDto>())
                if (item != null) item.KeepDimensions = false;
            return PostAsync(input, JournalsBalanced);
        }

        internal Task<ResultDto<List<JournalDto>>> CreateWithoutCallerAuthorizationAsync(List<CreateJournalDto> input)
            => PostAsync(input, JournalsBalanced);

        internal async Task<ResultDto<List<JournalDto>>> CreateAllowingZeroValueAsync(List<CreateJournalDto> input)
        {
            // The two permissions are checked explicitly here, so this internal entry point needs
            // the same grants as the public CreateAsync.
            await AuthorizationService.CheckAsync("GeneralLedger.Journals");
            await AuthorizationService.CheckAsync("GeneralLedger.Journals.Create");
            // This path also accepts a batch where every amount is zero, which JournalsBalanced
            // alone rejects because it requires non-zero debits.
            return await PostAsync(input, x => JournalsBalanced(x) || AllAmountsZero(x));
        }

        private async Task<ResultDto<List<JournalDto>>> PostAsync(
                List<CreateJournalDto> input,
                Func<List<CreateJournalDto>, bool> balanced)
        {
            // The lock check comes first, so a locked-period batch fails with 514 even if it would
            // also fail later checks.
            await EnforcePeriodLockAsync(input);

            // An empty list has zero distinct rates, so it fails here with 511.
            if (!AllTransactionsHaveTheSameExchangeRate(input))
                throw new UserFriendlyException(Localizer["ErrorCode:GeneralLedger:511"], "ErrorCode:GeneralLedger:511");
            if (input.Any(x => JournalHasDebitAndCredit(x)))
                throw new UserFriendlyException(Localizer["ErrorCode:GeneralLedger:512"], "ErrorCode:GeneralLedger:512");
            if (input.Any(x => JournalHasNegativeAmount(x)))
                throw new UserFriendlyException(Localizer["ErrorCode:GeneralLedger:515"], "ErrorCode:GeneralLedger:515");
            if (TransactionsHaveExchangeRateWithoutForeignDebitOrCredit(input))
                throw new UserFriendlyException(Localizer["ErrorCode:GeneralLedger:513"], "ErrorCode:GeneralLedger:513");
            // Rows are recomputed before the balance test, so balance is judged on the derived
            // Debit and Credit, not on what the caller sent.
            input = input.Select(t => CalculateDebitOrCredit(t)).ToList();
            if (!balanced(input))
                throw new UserFriendlyException(Localizer["ErrorCode:GeneralLedger:510"], "ErrorCode:GeneralLedger:510");

            await LazyServiceProvider.LazyGetRequiredService<JournalDimensionStamper>().StampAsync(input);

            // Each row gets its own new Guid when it is mapped to creation args.
            var args = input.Select(x => x.ToCreateJournalArgs(GuidGenerator.Create()));
            var entities = args.Select(x => JournalEntity.Create(x)).ToList();

            var createdEntities = await JournalManager.CreateListAsync(entities);
            // A failed save is returned as a failed ResultDto carrying the manager's errors rather
            // than thrown.
            if (createdEntities.IsFailed)
                return Result.Fail<List<JournalDto>>(createdEntities.Errors).ToResultDto();
            return Result.Ok(createdEntities.ValueOrDefault.Select(x => x.ToJournalDto()).ToList()).ToResultDto();
        }

        /// <summary>
        /// Enforces the "<c>GeneralLedger.PeriodLockBeforeDate</c>" policy:
        /// any journal with <c>RequestDate</c> strictly before the configured date is
        /// rejected unless the caller holds the <c>GeneralLedger.PeriodManagement.UnlockPosting</c>
        /// permission. Setting is optional — absence means no lock.
        /// </summary>
        private async Task EnforcePeriodLockAsync(List<CreateJournalDto> input)
        {
            var lockValue = await SettingProvider.GetOrNullAsync("GeneralLedger.PeriodLockBeforeDate");
            if (string.IsNullOrWhiteSpace(lockValue)) return;

            if (!DateTime.TryParse(lockValue, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var lockBefore))
                return; // unparsable setting ⇒ fail-open; never block writes on bad config.

            // Canonicalise to Utc-midnight.
            lockBefore = DateTime.SpecifyKind(lockBefore.Date, DateTimeKind.Utc);

            // RequestDate is compared against UTC midnight of the lock day, so a row dated on the
            // lock day itself is allowed.
            var hasPostedInLockedPeriod = input.Any(x => x.RequestDate < lockBefore);
            if (!hasPostedInLockedPeriod) return;

            if (await AuthorizationService.IsGrantedAsync("GeneralLedger.PeriodManagement.UnlockPosting"))
                return;

            throw new UserFriendlyException(
                Localizer["ErrorCode:GeneralLedger:514", lockBefore.ToString("yyyy-MM-dd")],
                "ErrorCode:GeneralLedger:514");
        }

        private bool JournalHasDebitAndCredit(CreateJournalDto journal)
        {
            // Having both sides present counts as a conflict even when they are zero, so a row
            // must leave the unused side null.
            return (journal.Credit.HasValue && journal.Debit.HasValue)
                || (journal.Debit.HasValue && journal.Debit.Value != 0 && journal.Credit.HasValue && journal.Credit.Value != 0)
                || (journal.ForeignCurrencyCredit.HasValue && journal.ForeignCurrencyDebit.HasValue)
                || (journal.ForeignCurrencyCredit.HasValue && journal.ForeignCurrencyCredit.Value != 0 && journal.ForeignCurrencyDebit.HasValue && journal.ForeignCurrencyDebit.Value != 0);
        }

        private bool JournalsBalanced(List<CreateJournalDto> journals)
        {
            var totalDebits = journals.Where(x => x.Debit.HasValue).Sum(x => x.Debit);
            var totalCredits = journals.Where(x => x.Credit.HasValue).Sum(x => x.Credit);
            var totalForeignDebits = journals.Where(x => x.ForeignCurrencyDebit.HasValue).Sum(x => x.ForeignCurrencyDebit);
            var totalForeignCredits = journals.Where(x => x.ForeignCurrencyCredit.HasValue).Sum(x => x.ForeignCurrencyCredit);
            // Nullable sums over no values give 0, so a batch with no debits fails the non-zero
            // test. For example, debits 100 and 50 against a credit of 150 pass if the foreign
            // totals also match.
            return totalDebits != 0
                    && totalDebits == totalCredits
                    && totalForeignDebits == totalForeignCredits;
        }

        /// <summary>
        /// True when every input row has all four value-side fields equal to zero.
        /// Used by the internal <see cref="CreateAllowingZeroValueAsync"/> path.
        /// </summary>
        private static bool AllAmountsZero(List<CreateJournalDto> journals)
        {
            return journals.All(x =>
                x.Debit.GetValueOrDefault() == 0m &&
                x.Credit.GetValueOrDefault() == 0m &&
                x.ForeignCurrencyDebit.GetValueOrDefault() == 0m &&
                x.ForeignCurrencyCredit.GetValueOrDefault() == 0m);
        }

        private bool AllTransactionsHaveTheSameExchangeRate(List<CreateJournalDto> journals)
        {
            // Rows whose rate is null are counted as one distinct value. A mix of null and set
            // rates therefore fails.
            return journals.Select(t => t.ExchangeRate).Distinct().ToList().Count == 1;
        }

        private bool TransactionsHaveExchangeRateWithoutForeignDebitOrCredit(List<CreateJournalDto> journals)
        {
            // A null rate compares false, so only rows with a positive rate and neither foreign
            // side set are flagged.
            return journals.Any(t => t.ExchangeRate > 0 && t.ForeignCurrencyDebit is null && t.ForeignCurrencyCredit is null);
        }

        // Reject any negative amount — the side is chosen by the Debit or Credit field.
        private static bool JournalHasNegativeAmount(CreateJournalDto journal)
        {
            // Lifted comparisons treat null as false, so missing amounts never count as negative.
            return journal.Debit < 0
                || journal.Credit < 0
                || journal.ForeignCurrencyDebit < 0
                || journal.ForeignCurrencyCredit < 0;
        }

        private CreateJournalDto CalculateDebitOrCredit(CreateJournalDto journal)
        {
            // Only rates strictly between 0 and 1 trigger recomputation, and both local sides are
            // overwritten. For example, rate 0.5 with ForeignCurrencyDebit 20 gives Debit 0.5 ×
            // 100 × 20 = 1000. A null foreign side yields a null local side. The row object is
            // changed in place and then returned.
            if (journal.ExchangeRate > 0 && journal.ExchangeRate < 1)
            {
                journal.Debit = journal.ExchangeRate * 100 * journal.ForeignCurrencyDebit;
                journal.Credit = journal.ExchangeRate * 100 * journal.ForeignCurrencyCredit;
            }
            return journal;
        }
    }
}
