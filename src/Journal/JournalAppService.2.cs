/*
 * Validates and creates journal entries and pages through stored journals for the general ledger,
 * handing loading and saving to IJournalManager. CreateAsync takes a batch and runs its checks in
 * a fixed order, throwing a localized UserFriendlyException with a GeneralLedger error code at the
 * first one that fails. The order is: the period lock, then one shared exchange rate, then no line
 * with both sides, then balanced totals, then an exchange rate only with a foreign amount. Local
 * amounts are then derived from the foreign ones, and only after that is the batch turned into
 * entities and saved. Reading the queries and saving each need only the "GeneralLedger.Journals"
 * permission, and creating also needs its Create permission.
 */
using RenneVel.GeneralLedger.Args.Journal;
using RenneVel.GeneralLedger.Localization;
using FluentResults;
using Microsoft.AspNetCore.Authorization;
using Melteria.Masterdata.Extensions;
using Melteria.Shared.Common;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Settings;

namespace RenneVel.GeneralLedger.Journal;

[Authorize("GeneralLedger.Journals")]
public class JournalAppService : ApplicationService, IJournalAppService
{
    private readonly IJournalManager JournalManager;
    private IStringLocalizer<GeneralLedgerResource> Localizer;

    public JournalAppService(
        IJournalManager journalManager,
        IStringLocalizer<GeneralLedgerResource> localizer)
    {
        JournalManager = journalManager;
        Localizer = localizer;
    }

    public async Task<ResultDto<JournalDto>> GetAsync(Guid id)
    {
        // Reading .Value on a failed FluentResults result throws, so a missing journal ends as an
        // exception, not as a failed ResultDto.
        var result = (await JournalManager.GetAsync(id)).Value;

        return Result.Ok(result.ToJournalDto()).ToResultDto();
    }

    public async Task<ResultDto<PagedResultDto<JournalDto>>> GetListAsync(JournalGetListDto input)
    {
        var filteredQuery = (await JournalManager.CreateFilteredQuery(input.ToJournalCreateFilteredQueryArgs())).Value;
        // Counting runs before sorting and paging, so TotalCount covers the whole filtered set
        // while Items holds only one page.
        var totalCount = await AsyncExecuter.CountAsync(filteredQuery);
        filteredQuery = filteredQuery.ApplySorting(input.Sorting);
        filteredQuery = filteredQuery.ApplyPaging(input.SkipCount, input.MaxResultCount);

        var entities = await AsyncExecuter.ToListAsync(filteredQuery);
        var result = new PagedResultDto<JournalDto>();
        result.Items = entities.Select(x => x.ToJournalDto()).ToList();
        result.TotalCount = totalCount;

        return Result.Ok(result).ToResultDto();
    }

    [Authorize("GeneralLedger.Journals.Create")]
    public async Task<ResultDto<List<JournalDto>>> CreateAsync(List<CreateJournalDto> input)
    {
        // The period lock runs before any content check, so a blocked batch fails with 514 even if
        // it would also fail the others.
        await EnforcePeriodLockAsync(input);

        // Validate that all of the transaction has the same exchange rate
        if (!AllTransactionsHaveTheSameExchangeRate(input))
            throw new UserFriendlyException(
                Localizer["ErrorCode:GeneralLedger:511"],
                "ErrorCode:GeneralLedger:511");

        // Validate that no journal has both debit and credit
        if (input.Any(x => JournalHasDebitAndCredit(x)))
            throw new UserFriendlyException(
                Localizer["ErrorCode:GeneralLedger:512"],
                "ErrorCode:GeneralLedger:512");

        // Validate that journal have balance
        if (!JournalsBalanced(input))
            throw new UserFriendlyException(
                Localizer["ErrorCode:GeneralLedger:510"],
                "ErrorCode:GeneralLedger:510");

        // Validate that journal that has exchange rate should have either foreign currency debit or credit
        if (TransactionsHaveExchangeRateWithoutForeignDebitOrCredit(input))
            throw new UserFriendlyException(
                Localizer["ErrorCode:GeneralLedger:513"],
                "ErrorCode:GeneralLedger:513");

        // Calculate the debit and credit if there's exchange rate
        input = input.Select(t => CalculateDebitOrCredit(t)).ToList();

        // Each line gets its own id from the ABP GuidGenerator, and the lazy sequence is only
        // built into entities by the ToList that follows.
        var args = input.Select(x => x.ToCreateJournalArgs(GuidGenerator.Create()));
        var entities = args.Select(x => JournalEntity.Create(x)).ToList();
        var createdEntities = await JournalManager.CreateListAsync(entities);
        if (createdEntities.IsFailed)
            return Result.Fail<List<JournalDto>>(createdEntities.Errors).ToResultDto();

        return Result.Ok(createdEntities.ValueOrDefault.Select(x => x.ToJournalDto()).ToList()).ToResultDto();
    }

    private async Task EnforcePeriodLockAsync(List<CreateJournalDto> journals)
    {
        // With no setting, an empty value or a value that isn't a parseable date, no lock applies
        // and every request date is accepted.
        var lockValue = await SettingProvider.GetOrNullAsync("GeneralLedger.PeriodLockBeforeDate");
        if (string.IsNullOrWhiteSpace(lockValue)) return;

        if (!DateTime.TryParse(lockValue, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var lockBefore)) return;
        // The parsed value is cut to midnight UTC, so the lock covers whole days: any RequestDate
        // before that day is blocked, and a date on that day is not.
        lockBefore = DateTime.SpecifyKind(lockBefore.Date, DateTimeKind.Utc);

        if (!journals.Any(x => x.RequestDate < lockBefore)) return;

        // Users who hold the UnlockPosting permission may post into the locked period. Everyone
        // else gets error 514, whose message shows the lock date as yyyy-MM-dd.
        if (await AuthorizationService.IsGrantedAsync("GeneralLedger.PeriodManagement.UnlockPosting")) return;

        throw new UserFriendlyException(
            Localizer["ErrorCode:GeneralLedger:514", lockBefore.ToString("yyyy-MM-dd")],
            "ErrorCode:GeneralLedger:514");
    }

    private bool JournalHasDebitAndCredit(CreateJournalDto journal)
    {
        // Local amounts count as both sides once Debit and Credit both have a value, even when one
        // is zero. For example, Debit 100 with Credit 0 is rejected.
        var localCurrency = (journal.Credit.HasValue && journal.Debit.HasValue)
                            || (journal.Debit.HasValue && journal.Debit.Value != 0 && journal.Credit.HasValue && journal.Credit.Value != 0);
        var foreignCurrency = (journal.ForeignCurrencyCredit.HasValue && journal.ForeignCurrencyDebit.HasValue)
                              || (journal.ForeignCurrencyCredit.HasValue && journal.ForeignCurrencyCredit.Value != 0 && journal.ForeignCurrencyDebit.HasValue && journal.ForeignCurrencyDebit.Value != 0);

        return localCurrency || foreignCurrency;
    }

    private bool JournalsBalanced(List<CreateJournalDto> journals)
    {
        // Sum over nullable decimals skips nulls and gives 0 when none are present.
        var debitSum = journals.Where(x => x.Debit.HasValue).Sum(x => x.Debit);
        var creditSum = journals.Where(x => x.Credit.HasValue).Sum(x => x.Credit);
        var foreignCurrencyDebitSum = journals.Where(x => x.ForeignCurrencyDebit.HasValue).Sum(x => x.ForeignCurrencyDebit);
        var foreignCurrencyCreditSum = journals.Where(x => x.ForeignCurrencyCredit.HasValue).Sum(x => x.ForeignCurrencyCredit);

        // A batch passes when either the local totals or the foreign totals are non-zero and
        // equal. For example, debits 50 + 50 against one credit of 100 pass. A batch whose totals
        // are all zero fails.
        return (debitSum != 0 && creditSum != 0 && debitSum == creditSum) ||
            (foreignCurrencyDebitSum != 0 && foreignCurrencyCreditSum != 0 && foreignCurrencyDebitSum == foreignCurrencyCreditSum);
    }

    private bool AllTransactionsHaveTheSameExchangeRate(List<CreateJournalDto> journals)
        => journals.Select(t => t.ExchangeRate).Distinct().ToList().Count == 1;

    private bool TransactionsHaveExchangeRateWithoutForeignDebitOrCredit(List<CreateJournalDto> journals)
        => journals.Any(t => t.ExchangeRate > 0 && (!t.ForeignCurrencyDebit.HasValue && !t.ForeignCurrencyCredit.HasValue));
    private CreateJournalDto CalculateDebitOrCredit(CreateJournalDto journal)
    {
        // Only rates strictly between 0 and 1 trigger the derivation. Other rates leave the sent
        // local amounts as they are.
        if (journal.ExchangeRate > 0 && journal.ExchangeRate < 1)
        {
            // For example, rate 0.25 with ForeignCurrencyDebit 40 gives Debit 0.25 × 100 × 40 =
            // 1000. A null foreign amount makes the local amount null.
            journal.Debit = (journal.ExchangeRate * 100) * journal.ForeignCurrencyDebit;
            journal.Credit = (journal.ExchangeRate * 100) * journal.ForeignCurrencyCredit;
        }

        return journal;
    }
}
