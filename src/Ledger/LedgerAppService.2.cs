/*
 * Reads ledger records one at a time or as filtered, sorted pages, and creates a new ledger record
 * through ILedgerManager. Each result is wrapped in a FluentResults result and converted to a
 * ResultDto. On creation, the flat input DTO is split into an account part and a journal part
 * before the entity is built.
 */
using FluentResults;
using Melteria.Masterdata.Extensions;
using Melteria.Shared.Common;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenneVel.GeneralLedger.Ledger;

public class LedgerAppService : ApplicationService, ILedgerAppService
{
    private readonly ILedgerManager Manager;

    public LedgerAppService(ILedgerManager manager)
    {
        Manager = manager;
    }

    public async Task<ResultDto<LedgerDto>> GetAsync(Guid id)
    {
        // A failed lookup throws when .Value is read instead of coming back as a failed ResultDto.
        var result = (await Manager.GetAsync(id)).Value;

        return Result.Ok(result.ToLedgerDto()).ToResultDto();
    }

    public async Task<ResultDto<PagedResultDto<LedgerDto>>> GetListAsync(LedgerGetListDto input)
    {
        var filteredQuery = (await Manager.CreateFilteredQuery(input.ToLedgerCreateFilteredQueryArgs())).Value;
        // The total is counted on the filtered query before sorting and paging narrow it to one
        // page.
        var totalCount = await AsyncExecuter.CountAsync(filteredQuery);
        filteredQuery = filteredQuery.ApplySorting(input.Sorting);
        filteredQuery = filteredQuery.ApplyPaging(input.SkipCount, input.MaxResultCount);

        var entities = await AsyncExecuter.ToListAsync(filteredQuery);
        var result = new PagedResultDto<LedgerDto>();
        result.Items = entities.Select(x => x.ToLedgerDto()).ToList();
        result.TotalCount = totalCount;

        return Result.Ok(result).ToResultDto();
    }

    public async Task<ResultDto<LedgerDto>> CreateAsync(CreateLedgerDto input)
    {
        // The new id comes from Guid.NewGuid here, not from the ABP GuidGenerator. The account and
        // journal values from the input are copied into nested args stored with the ledger record.
        var args = new Args.Ledger.CreateLedgerArgs
        {
            Id = Guid.NewGuid(),
            Code = input.Code,
            Account = new Args.Ledger.CreateLedgerAccountArgs
            {
                AccountId = input.AccountId,
                Code = input.AccountCode,
                ParentId = input.ParentId,
                ArabicName = input.ArabicName,
                EnglishName = input.EnglishName,
                DefaultType = input.DefaultType,
                AccountType = input.AccountType,
                Currency = input.Currency,
                Balance = input.Balance
            },
            Journal = new Args.Ledger.CreateLedgerJournalArgs
            {
                JournalId = input.JournalId,
                AccountId = input.AccountId,
                RequestDate = input.RequestDate,
                Debit = input.Debit,
                Credit = input.Credit
            },
            DebitBalance = input.DebitBalance,
            CreditBalance = input.CreditBalance
        };

        var entity = LedgerEntity.Create(args);
        var createdLedger = await Manager.CreateAsync(entity);
        // A failure from the manager is passed back as a failed ResultDto carrying its errors, so
        // this path does not throw.
        if (createdLedger.IsFailed)
            return Result.Fail<LedgerDto>(createdLedger.Errors).ToResultDto();

        return Result.Ok(createdLedger.ValueOrDefault.ToLedgerDto()).ToResultDto();
    }
}
