/*
 * Lists journal lines as ledger transactions, reading the journal and account repositories
 * directly instead of going through a manager. The query is filtered, sorted, counted and then
 * paged. The lines on the page are then joined with their account's code and English name through
 * one batched account lookup.
 */
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Journal;
using RenneVel.GeneralLedger.Localization;
using FluentResults;
using Microsoft.AspNetCore.Authorization;
using Melteria.Masterdata.Extensions;
using Melteria.Shared.Common;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;

namespace RenneVel.GeneralLedger.LedgerTransactions;

public class LedgerTransactionAppService : GeneralLedgerAppService, ILedgerTransactionAppService
{
    private readonly IRepository<JournalEntity, Guid> JournalRepository;
    private readonly IRepository<AccountEntity, Guid> AccountRepository;
    private readonly IStringLocalizer<GeneralLedgerResource> Localizer;

    public LedgerTransactionAppService(
        IRepository<JournalEntity, Guid> journalRepository,
        IRepository<AccountEntity, Guid> accountRepository,
        IStringLocalizer<GeneralLedgerResource> localizer)
    {
        JournalRepository = journalRepository;
        AccountRepository = accountRepository;
        Localizer = localizer;
    }

    [Authorize("GeneralLedger.LedgerTransactions")]
    public async Task<ResultDto<PagedResultDto<LedgerTransactionDto>>> GetListAsync(
        LedgerTransactionGetListDto input)
    {
        var filteredQuery = (await JournalRepository.CreateFilteredQueryAsync(input)).ApplySorting(input.Sorting);

        // The account filter and the date range are added on top of the query that is built from
        // the input. Both date bounds are inclusive, and each one applies only when it is
        // supplied.
        if (input.AccountId.HasValue)
            filteredQuery = filteredQuery.Where(x => x.AccountId == input.AccountId.Value);
        if (input.FromRequestDate.HasValue)
            filteredQuery = filteredQuery.Where(x => x.RequestDate >= input.FromRequestDate.Value);
        if (input.ToRequestDate.HasValue)
            filteredQuery = filteredQuery.Where(x => x.RequestDate <= input.ToRequestDate.Value);

        // The count is taken after every filter but before paging, so it matches the filtered set
        // rather than the page.
        var totalCount = await AsyncExecuter.CountAsync(filteredQuery);
        filteredQuery = filteredQuery.ApplyPaging(input.SkipCount, input.MaxResultCount);

        var entities = await AsyncExecuter.ToListAsync(filteredQuery);
        var result = new PagedResultDto<LedgerTransactionDto>
        {
            Items = await EnrichAsync(entities),
            TotalCount = totalCount
        };

        return Result.Ok(result).ToResultDto();
    }

    private async Task<List<LedgerTransactionDto>> EnrichAsync(List<JournalEntity> entities)
    {
        // An empty page returns at once and skips the account query.
        if (entities.Count == 0)
            return [];

        // Distinct ids keep the account lookup to one query however many lines share an account.
        var accountIds = entities.Select(x => x.AccountId).Distinct().ToList();
        var accounts = await AccountRepository.GetListAsync(x => accountIds.Contains(x.Id));
        var accountById = accounts.ToDictionary(x => x.Id);

        return entities.Select(x =>
        {
            // A line whose account isn't found still appears, with a null AccountCode and
            // AccountName.
            accountById.TryGetValue(x.AccountId, out var a);
            return new LedgerTransactionDto
            {
                Id = x.Id,
                RequestDate = x.RequestDate,
                CreationTime = x.CreationTime,
                AccountId = x.AccountId,
                AccountCode = a?.Code,
                AccountName = a?.EnglishName,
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
