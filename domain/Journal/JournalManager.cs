/*
 * Domain service over journal lines: it loads one line, builds a filtered query over lines,
 * inserts batches of lines and changes a line's status. A missing line comes back as a failed
 * FluentResults result carrying a localized message, while repository exceptions still propagate.
 * Inserting a batch is the step that starts balance updates, because each saved line is followed
 * by one JournalCreated event on the local bus. ChangeStatusAsync reuses GetAsync, so both give
 * the same not-found result.
 */
using FluentResults;
using Microsoft.Extensions.Localization;
using RenneVel.GeneralLedger.Args.Journal;
using RenneVel.GeneralLedger.Localization;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.EventBus.Local;

namespace RenneVel.GeneralLedger.Journal;

public interface IJournalManager
{
    Task<Result<JournalEntity>> GetAsync(Guid id);

    Task<Result<IQueryable<JournalEntity>>> CreateFilteredQuery(JournalCreateFilteredQueryArgs args);

    Task<Result<List<JournalEntity>>> CreateListAsync(List<JournalEntity> entities);

    Task<Result> ChangeStatusAsync(Guid id, JournalStatusEnum status);
}

public class JournalManager : DomainService, IJournalManager
{
    private readonly IRepository<JournalEntity, Guid> JournalRepository;
    private readonly ILocalEventBus LocalEventBus;
    private readonly IStringLocalizer<GeneralLedgerResource> Localizer;

    public JournalManager(IRepository<JournalEntity, Guid> journalRepository, ILocalEventBus localEventBus,
        IStringLocalizer<GeneralLedgerResource> localizer)
    {
        JournalRepository = journalRepository;
        LocalEventBus = localEventBus;
        Localizer = localizer;
    }

    public async Task<Result<JournalEntity>> GetAsync(Guid id)
    {
        var journal = await JournalRepository.FindAsync(id);
        // FindAsync yields null for an unknown id instead of throwing, and that becomes a failed
        // result with the JournalNotFound text.
        return journal == null ? Result.Fail<JournalEntity>(Localizer["JournalNotFound"]) : Result.Ok(journal);
    }

    public async Task<Result<IQueryable<JournalEntity>>> CreateFilteredQuery(JournalCreateFilteredQueryArgs args)
    {
        // Each WhereIf adds its condition only when that argument is set, and every added
        // condition must hold. Range bounds are inclusive, so DebitFrom 100 and DebitTo 100 keep
        // only lines of exactly 100. The query is returned unexecuted, so the caller can page or
        // sort it.
        var query = (await JournalRepository.GetQueryableAsync())
            .WhereIf(args.AccountId.HasValue, x => x.AccountId == args.AccountId)
            .WhereIf(args.RequestDateFrom.HasValue, x => x.RequestDate >= args.RequestDateFrom)
            .WhereIf(args.RequestDateTo.HasValue, x => x.RequestDate <= args.RequestDateTo)
            .WhereIf(args.DebitFrom.HasValue, x => x.Debit >= args.DebitFrom)
            .WhereIf(args.DebitTo.HasValue, x => x.Debit <= args.DebitTo)
            .WhereIf(args.CreditFrom.HasValue, x => x.Credit >= args.CreditFrom)
            .WhereIf(args.CreditTo.HasValue, x => x.Credit <= args.CreditTo)
            .WhereIf(!string.IsNullOrWhiteSpace(args.ReferenceIdContains), x => x.ReferenceId!.Contains(args.ReferenceIdContains!))
            .WhereIf(!string.IsNullOrWhiteSpace(args.ReferenceIdEquals), x => x.ReferenceId == args.ReferenceIdEquals)
            .WhereIf(args.OrderId.HasValue, x => x.OrderId == args.OrderId)
            .WhereIf(args.ExchangeRateFrom.HasValue, x => x.ExchangeRate >= args.ExchangeRateFrom)
            .WhereIf(args.ExchangeRateTo.HasValue, x => x.ExchangeRate <= args.ExchangeRateTo)
            .WhereIf(args.Status.HasValue, x => x.Status == args.Status)
            .WhereIf(args.EntryType.HasValue, x => x.EntryType == args.EntryType)
            .WhereIf(args.TransactionType.HasValue, x => x.TransactionType == args.TransactionType);
        // The branch filter applies once BranchIds is non-null or unassigned lines are requested.
        // With BranchIds empty and IncludeUnassignedBranch false, the condition matches no line.
        // With BranchIds null and the flag false, branches are left unfiltered.
        if (args.BranchIds != null || args.IncludeUnassignedBranch)
        {
            var branchIds = args.BranchIds ?? [];
            var includeUnassigned = args.IncludeUnassignedBranch;
            query = query.Where(x => (x.BranchId != null && branchIds.Contains(x.BranchId.Value)) || (includeUnassigned && x.BranchId == null));
        }
        return Result.Ok(query);
    }

    /// <summary>Writes the lines and raises <see cref="JournalCreated"/> for each, in the same unit of work.</summary>
    public async Task<Result<List<JournalEntity>>> CreateListAsync(List<JournalEntity> entities)
    {
        // The rows are flushed before the first event is published, so if the insert throws, no
        // event is raised. An empty list inserts nothing, publishes nothing and returns an empty
        // success.
        await JournalRepository.InsertManyAsync(entities, autoSave: true);
        foreach (var journal in entities)
        {
            await LocalEventBus.PublishAsync(new JournalCreated
            {
                TenantId = journal.TenantId,
                JournalId = journal.Id,
                AccountId = journal.AccountId,
                Debit = journal.Debit,
                Credit = journal.Credit,
                TransactionType = journal.TransactionType,
                OriginalJournalId = journal.OriginalJournalId
            });
        }
        return Result.Ok(entities);
    }

    public async Task<Result> ChangeStatusAsync(Guid id, JournalStatusEnum status)
    {
        var journal = await GetAsync(id);
        // A not-found failure is passed on with its message, and nothing is saved.
        if (journal.IsFailed)
            return journal.ToResult();
        journal.Value.ChangeStatus(status);
        await JournalRepository.UpdateAsync(journal.Value, autoSave: true);
        return Result.Ok();
    }
}
