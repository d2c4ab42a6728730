/*
 * Domain service for reading and adding ledger rows. It returns FluentResults, so a missing row is
 * a failed result with a localized message rather than an exception. Queries are returned
 * unexecuted, and inserts are saved at once.
 */
using FluentResults;
using Microsoft.Extensions.Localization;
using RenneVel.GeneralLedger.Args.Ledger;
using RenneVel.GeneralLedger.Localization;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace RenneVel.GeneralLedger.Ledger;

public interface ILedgerManager
{
    Task<Result<LedgerEntity>> GetAsync(Guid id);

    Task<Result<IQueryable<LedgerEntity>>> CreateFilteredQuery(LedgerCreateFilteredQueryArgs args);

    Task<Result<LedgerEntity>> CreateAsync(LedgerEntity entity);
}

public class LedgerManager : DomainService, ILedgerManager
{
    private readonly IRepository<LedgerEntity, Guid> LedgerRepository;
    private readonly IStringLocalizer<GeneralLedgerResource> Localizer;

    public LedgerManager(IRepository<LedgerEntity, Guid> ledgerRepository, IStringLocalizer<GeneralLedgerResource> localizer)
    {
        LedgerRepository = ledgerRepository;
        Localizer = localizer;
    }

    public async Task<Result<LedgerEntity>> GetAsync(Guid id)
    {
        var ledger = await LedgerRepository.FindAsync(id);
        // FindAsync gives null for an unknown id, and that is turned into a failure carrying the
        // LedgerNotFound text.
        return ledger == null ? Result.Fail<LedgerEntity>(Localizer["LedgerNotFound"]) : Result.Ok(ledger);
    }

    public async Task<Result<IQueryable<LedgerEntity>>> CreateFilteredQuery(LedgerCreateFilteredQueryArgs args)
    {
        // Only arguments that are set add a condition, and all added conditions must hold. Code
        // matches as a substring, so "12" finds both 112 and 1203. Account and journal ids are
        // compared against the embedded parts, and balance ranges are inclusive at both ends.
        var query = (await LedgerRepository.GetQueryableAsync())
            .WhereIf(args.LedgerId.HasValue, x => x.Id == args.LedgerId)
            .WhereIf(!string.IsNullOrWhiteSpace(args.Code), x => x.Code!.Contains(args.Code!))
            .WhereIf(args.AccountId.HasValue, x => x.Account.AccountId == args.AccountId)
            .WhereIf(args.JournalId.HasValue, x => x.Journal.JournalId == args.JournalId)
            .WhereIf(args.DebitBalanceFrom.HasValue, x => x.DebitBalance >= args.DebitBalanceFrom)
            .WhereIf(args.DebitBalanceTo.HasValue, x => x.DebitBalance <= args.DebitBalanceTo)
            .WhereIf(args.CreditBalanceFrom.HasValue, x => x.CreditBalance >= args.CreditBalanceFrom)
            .WhereIf(args.CreditBalanceTo.HasValue, x => x.CreditBalance <= args.CreditBalanceTo);
        return Result.Ok(query);
    }

    /// <summary>
    /// Always a success: autoSave flushes the insert, and any database error surfaces as an
    /// exception rather than a failed result.
    /// </summary>
    public async Task<Result<LedgerEntity>> CreateAsync(LedgerEntity entity)
        => Result.Ok(await LedgerRepository.InsertAsync(entity, autoSave: true));
}
