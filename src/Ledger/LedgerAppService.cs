/*
 * Serves read-only ledger lookups: a single ledger by id and a filtered, sorted, paged list.
 * Queries come from the ledger manager, and LedgerMapper converts between list DTOs, filter args
 * and flattened ledger DTOs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RenneVel.GeneralLedger.Args.Ledger;
using FluentResults;
using Melteria.Masterdata.Extensions;
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenneVel.GeneralLedger.Ledger
{
    public class LedgerAppService : ApplicationService, ILedgerAppService
    {
        private readonly ILedgerManager Manager;
        public LedgerAppService(ILedgerManager manager)
        {
            Manager = manager;
        }

        /// <summary>
        /// Reads Value from the manager result and maps it without inspecting the result's status.
        /// </summary>
        public async Task<ResultDto<LedgerDto>> GetAsync(Guid id)
        {
            var result = await Manager.GetAsync(id);
            return Result.Ok(result.Value.ToLedgerDto()).ToResultDto();
        }

        public async Task<ResultDto<PagedResultDto<LedgerDto>>> GetListAsync(LedgerGetListDto input)
        {
            var filteredQueryResult = await Manager.CreateFilteredQuery(input.ToLedgerCreateFilteredQueryArgs());
            var filteredQuery = filteredQueryResult.Value;

            // Counting happens before sorting and paging are applied, so TotalCount covers every
            // filtered ledger.
            var totalCount = await AsyncExecuter.CountAsync(filteredQuery);

            filteredQuery = filteredQuery.ApplySorting(input.Sorting);
            filteredQuery = filteredQuery.ApplyPaging(skipCount: input.SkipCount, maxResultCount: input.MaxResultCount);

            var entities = await AsyncExecuter.ToListAsync(filteredQuery);
            PagedResultDto<LedgerDto> resultDto = new();
            resultDto.Items = entities.Select(x => x.ToLedgerDto()).ToList();
            resultDto.TotalCount = totalCount;
            return Result.Ok(resultDto).ToResultDto();
        }
    }

    public static class LedgerMapper
    {
        /// <summary>
        /// Flattens the nested Account and Journal values into one DTO. Currency is taken from the
        /// account.
        /// </summary>
        public static LedgerDto ToLedgerDto(this LedgerEntity source)
        {
            return new LedgerDto(
                id: source.Id,
                code: source.Code,
                debitBalance: source.DebitBalance,
                creditBalance: source.CreditBalance,
                accountId: source.Account.AccountId,
                accountCode: source.Account.Code,
                accountParentId: source.Account.ParentId,
                accountArabicName: source.Account.ArabicName,
                accountEnglishName: source.Account.EnglishName,
                accountDefaultType: source.Account.DefaultType,
                accountAccountType: source.Account.AccountType,
                currency: source.Account.Currency,
                accountBalance: source.Account.Balance,
                journalId: source.Journal.JournalId,
                journalRequestDate: source.Journal.RequestDate,
                journalDebit: source.Journal.Debit,
                journalCredit: source.Journal.Credit);
        }

        public static LedgerCreateFilteredQueryArgs ToLedgerCreateFilteredQueryArgs(this LedgerGetListDto source)
        {
            // Only filter fields are copied; sorting and paging stay on the list DTO and are
            // applied in GetListAsync.
            return new LedgerCreateFilteredQueryArgs()
            {
                LedgerId = source.LedgerId,
                Code = source.Code,
                AccountId = source.AccountId,
                JournalId = source.JournalId,
                DebitBalanceFrom = source.DebitBalanceFrom,
                DebitBalanceTo = source.DebitBalanceTo,
                CreditBalanceFrom = source.CreditBalanceFrom,
                CreditBalanceTo = source.CreditBalanceTo,
            };
        }
    }
}
