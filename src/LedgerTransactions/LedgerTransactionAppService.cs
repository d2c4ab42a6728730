/*
 * Serves a paged list of ledger journal entries behind the GeneralLedger.LedgerTransactions
 * permission. GetListAsync adds a filter for each input value that is set, then sorts and pages
 * the query and counts the filtered total separately. EnrichAsync then loads the accounts for the
 * returned page in one batch, adding each entry's account code and English name to its DTO.
 */
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Journal;
using RenneVel.GeneralLedger.Localization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;

namespace RenneVel.GeneralLedger.LedgerTransactions;

public class LedgerTransactionAppService : GeneralLedgerAppService, ILedgerTransactionAppService
{
    private readonly IRepository<JournalEntity, Guid> JournalRepository;
    private readonly IRepository<AccountEntity, Guid> AccountRepository;
    private readonly IStringLocalizer<GeneralLedgerResource> Localizer;

    public LedgerTransactionAppService(IRepository<JournalEntity, Guid> journalRepository, IRepository<AccountEntity, Guid> accountRepository, IStringLocalizer<GeneralLedgerResource> localizer)
    {
        JournalRepository = journalRepository;
        AccountRepository = accountRepository;
        Localizer = localizer;
    }

    [Authorize("GeneralLedger.LedgerTransactions")]
    public async Task<ResultDto<PagedResultDto<LedgerTransactionDto>>> GetListAsync(LedgerTransactionGetListDto input)
    {
        // The query is only composed here; nothing runs until ToListAsync and CountAsync execute
        // it.
        IQueryable<JournalEntity> query = await JournalRepository.GetQueryableAsync();

        if (!string.IsNullOrEmpty(input.ReferenceId))
        {
            query = query.Where(x => x.ReferenceId == input.ReferenceId);
        }

        if (input.BranchId.HasValue)
        {
            query = query.Where(x => x.BranchId == input.BranchId);
        }

        if (input.AccountId.HasValue)
        {
            query = query.Where(x => x.AccountId == input.AccountId);
        }

        if (input.TransactionType.HasValue)
        {
            query = query.Where(x => x.TransactionType == input.TransactionType);
        }

        if (input.Status.HasValue)
        {
            query = query.Where(x => x.Status == input.Status);
        }

        if (input.OrderId.HasValue)
        {
            query = query.Where(x => x.OrderId == input.OrderId);
        }

        // Both ends of each date range are inclusive.
        if (input.Request_FromDate.HasValue)
        {
            query = query.Where(x => x.RequestDate >= input.Request_FromDate.Value);
        }

        if (input.Request_ToDate.HasValue)
        {
            query = query.Where(x => x.RequestDate <= input.Request_ToDate.Value);
        }

        if (input.CreationTime_FromDate.HasValue)
        {
            query = query.Where(x => x.CreationTime >= input.CreationTime_FromDate.Value);
        }

        if (input.CreationTime_ToDate.HasValue)
        {
            query = query.Where(x => x.CreationTime <= input.CreationTime_ToDate.Value);
        }

        // The sort string goes to string-based OrderBy, and the default puts the newest
        // RequestDate first. PageBy skips and takes after sorting, so page contents are stable
        // only as far as the sort key is unique.
        List<JournalEntity> entities = await AsyncExecuter.ToListAsync(
            query.OrderBy(input.Sorting.IsNullOrWhiteSpace() ? $"{nameof(JournalEntity.RequestDate)} desc" : input.Sorting)
                .PageBy(input.SkipCount, input.MaxResultCount));

        // The count runs on the filtered but unpaged query. For example, 230 matches with a page
        // size of 50 returns 50 rows and a total of 230.
        int totalCount = await AsyncExecuter.CountAsync(query);

        List<LedgerTransactionDto> dtos = await EnrichAsync(entities);
        return dtos.ToResultDto(totalCount);
    }

    private async Task<List<LedgerTransactionDto>> EnrichAsync(List<JournalEntity> entities)
    {
        // An empty page skips the account lookup entirely.
        if (entities.Count == 0)
        {
            return [];
        }

        // Distinct ids keep each account in the lookup list once, however many entries share it.
        List<Guid> accountIds = entities.Select(x => x.AccountId).Distinct().ToList();
        List<AccountEntity> accounts = await AccountRepository.GetListAsync(x => accountIds.Contains(x.Id));
        Dictionary<Guid, AccountEntity> accountById = accounts.ToDictionary(x => x.Id, x => x);

        return entities.Select(x =>
        {
            // A missing account leaves AccountCode and AccountName null instead of failing the
            // list.
            accountById.TryGetValue(x.AccountId, out AccountEntity account);
            return new LedgerTransactionDto
            {
                Id = x.Id,
                RequestDate = x.RequestDate,
                CreationTime = x.CreationTime,
                AccountId = x.AccountId,
                AccountCode = account?.Code,
                AccountName = account?.EnglishName,
                Debit = x.Debit,
                Credit = x.Credit,
                EntryType = x.EntryType,
                TransactionType = x.TransactionType,
                Status = x.Status,
                ReferenceId = x.ReferenceId,
                Notes = x.Notes,
                OrderId = x.OrderId,
            };
        }).ToList();
    }
}
