/*
 * Lets staff post manual journal entries, and lists or searches the accounts they may post to. The
 * scope helper looks up the sub-ledger root accounts by identifier and is called again on every
 * request, so no state is kept between calls. The list and search methods use that scope to leave
 * those roots out of their account queries. PostAsync checks, in order, the line count, the
 * balance, the account ids, whether each account is postable and whether a branch is available. It
 * then turns each line into a journal DTO, with one shared reference, and hands the whole batch to
 * JournalAppService.CreateAsync.
 */
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Localization;
using RenneVel.GeneralLedger.Reporting;
using FluentResults;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Volo.Abp.Domain.Repositories;

namespace RenneVel.GeneralLedger.Journal;

public class ManualJournalAppService(IRepository<AccountEntity, Guid> accountRepository,
                                     IStringLocalizer<GeneralLedgerResource> localizer) : GeneralLedgerAppService, IManualJournalAppService
{
    private readonly IRepository<AccountEntity, Guid> _accountRepository = accountRepository;
    private readonly IStringLocalizer<GeneralLedgerResource> _localizer = localizer;

    /// <summary>
    /// Leaf accounts that can receive a manual entry — every postable leaf except the sub-ledger
    /// control accounts (patient / insurance) and the direct children of the patient root.
    /// </summary>
    [Authorize("GeneralLedger.Journals.Create")]
    public async Task<ResultDto<List<PostableAccountDto>>> GetPostableAccountsAsync()
    {
        var scope = await GetPostableScopeAsync();

        // Turned into a list so EF Core can translate Contains into a SQL IN clause.
        var subLedgerRootIds = scope.SubLedgerRootIds.ToList();
        var patientRootId = scope.PatientRootId;

        var accounts = await (await _accountRepository.GetQueryableAsync())
            .Where(a => a.IsPostable
                     && !subLedgerRootIds.Contains(a.Id)
                     && (patientRootId == null || a.ParentId == null || a.ParentId.Value != patientRootId.Value))
            .OrderBy(a => a.Code)
            .ToListAsync();

        return Result.Ok(MapPostable(accounts)).ToResultDto();
    }

    /// <summary>
    /// Server-side search over the postable accounts (used by the account autocomplete
    /// so patient/subordinate leaves beyond a fixed fetch page remain searchable).
    /// </summary>
    [Authorize("GeneralLedger.Journals.Create")]
    public async Task<ResultDto<List<PostableAccountDto>>> SearchPostableAccountsAsync(string? filter, int maxResults)
    {
        // Values outside 1..200 fall back to 50, so 0 or 500 becomes 50, while 200 is kept.
        if (maxResults <= 0 || maxResults > 200) maxResults = 50;

            var scope = await GetPostableScopeAsync();
            var subLedgerRootIds = scope.SubLedgerRootIds.ToList();

            var query = (await _accountRepository.GetQueryableAsync())
                .Where(a => a.IsPostable && !subLedgerRootIds.Contains(a.Id));

            if (!string.IsNullOrWhiteSpace(filter))
            {
                // Both sides are lower-cased so the match ignores case, and the input is trimmed
                // first, so "  Cash " searches for "cash".
                var f = filter.Trim().ToLower();
                query = query.Where(a => a.Code.ToLower().Contains(f)
                                      || a.EnglishName.ToLower().Contains(f)
                                      || a.ArabicName.ToLower().Contains(f));
            }

            // Sorting before Take makes the capped page the first N accounts by code.
            var accounts = await query.OrderBy(a => a.Code).Take(maxResults).ToListAsync();
            return Result.Ok(MapPostable(accounts)).ToResultDto();
    }

    private static List<PostableAccountDto> MapPostable(List<AccountEntity> accounts) =>
        accounts.Select(a => new PostableAccountDto
        {
            Id = a.Id,
            Code = a.Code,
            EnglishName = a.EnglishName,
            ArabicName = a.ArabicName,
            AccountType = a.AccountType,
            DefaultType = a.DefaultType
        }).ToList();

    /// <summary>
    /// The sub-ledger root identifiers whose anchors are system-managed (patient / insurance), plus
    /// the patient root id — resolved from identifiers so the very same accounts can be excluded
    /// from manual entries against the real data.
    /// </summary>
    private async Task<PostableScope> GetPostableScopeAsync()
    {
        var subLedgerIdentifiers = AccountTreeBuilder.SubLedgerRootIdentifiers;

        // Only the id and identifier are selected, because the caller needs nothing else.
        var referenced = await (await _accountRepository.GetQueryableAsync())
            .Where(a => a.Identifier != null && subLedgerIdentifiers.Contains(a.Identifier))
            .Select(a => new { a.Id, a.Identifier })
            .ToListAsync();

        return new PostableScope
        {
            SubLedgerRootIds = referenced.Select(r => r.Id).ToHashSet(),
            PatientRootId = referenced.FirstOrDefault(r => r.Identifier == "PatientAccount")?.Id
        };
    }

    // A manual entry is only valid as a non-empty, balanced (debit total == credit total) set of
    // amounts.
    private static bool IsBalancedAndPositive(List<ManualJournalLineInput> lines)
    {
        // Only positive amounts count, so null, zero or negative values are ignored. For example,
        // debits 100 and 50 against a credit of 150 pass, but lines that are all zero fail because
        // the debit total must be above 0.
        decimal debits = lines.Where(x => x.Debit is > 0).Sum(x => x.Debit!.Value);
        decimal credits = lines.Where(x => x.Credit is > 0).Sum(x => x.Credit!.Value);
        return debits > 0 && debits == credits;
    }

    /// <summary>
    /// Holds the ids resolved by one GetPostableScopeAsync call, which PostAsync and the query
    /// methods use within a single request.
    /// </summary>
    private sealed class PostableScope
    {
        public Guid? PatientRootId { get; init; }
        public HashSet<Guid> SubLedgerRootIds { get; init; } = [];
    }

    /// <summary>
    /// Persists a balanced manual journal by reusing the existing journal creator
    /// (ReferenceId/status handling and balance check).
    /// </summary>
    [Authorize("GeneralLedger.Journals.Create")]
    public async Task<ResultDto> PostAsync(ManualJournalInput input)
    {
        // Entries with fewer than two lines are rejected before any database access.
        if (input is null || input.Lines is null || input.Lines.Count < 2)
            return Result.Fail(_localizer["ManualJournalAtLeastTwoLines"]).ToResultDto();

        if (!IsBalancedAndPositive(input.Lines))
            return Result.Fail(_localizer["ManualJournalNotBalanced"]).ToResultDto();

        foreach (var line in input.Lines)
        {
            if (line.AccountId == Guid.Empty)
                return Result.Fail(_localizer["ManualJournalAccountRequired"]).ToResultDto();
        }

        // Every line must reference an account that is an actual postable leaf
        // (exists, IsPostable==true); the system-owned patient/insurance sub-ledger roots are rejected.
        var scope = await GetPostableScopeAsync();
        // Distinct keeps the IN list short when several lines use the same account. Ids come back
        // from the database only once, so ToDictionary does not hit duplicate keys.
        var referencedIds = input.Lines.Select(l => l.AccountId).Distinct().ToList();
        var postableByAccountId = (await (await _accountRepository.GetQueryableAsync())
            .Where(a => referencedIds.Contains(a.Id))
            .Select(a => new { a.Id, a.IsPostable })
            .ToListAsync())
            .ToDictionary(a => a.Id, a => a.IsPostable);

        foreach (var line in input.Lines)
        {
            // An id that no account matches is rejected with the same message as a non-postable or
            // sub-ledger root account.
            if (!postableByAccountId.TryGetValue(line.AccountId, out var isPostable) || !isPostable ||
                scope.SubLedgerRootIds.Contains(line.AccountId))
                return Result.Fail(_localizer["ManualJournalAccountNotPostable"]).ToResultDto();
        }

        // Every line needs a branch; lines without one require a Head Office branch to exist.
        foreach (var line in input.Lines.Where(l => l.BranchId == Guid.Empty))
            line.BranchId = null;
        // This only checks that a Head Office branch exists. Lines keep a null BranchId and are
        // passed on with RequireBranch set.
        if (input.Lines.Any(l => l.BranchId == null))
        {
            // Resolved only when some line lacks a branch, so entries with every branch filled
            // skip this lookup.
            var stamper = LazyServiceProvider.LazyGetRequiredService<JournalDimensionStamper>();
            var hoBranchId = await stamper.GetHeadOfficeBranchIdAsync();
            if (hoBranchId == null)
                return Result.Fail(_localizer["ManualJournalBranchRequired"]).ToResultDto();
        }

        // SpecifyKind relabels the value as UTC without shifting its clock time.
        var requestDate = DateTime.SpecifyKind(input.RequestDate, DateTimeKind.Utc);
        // When no reference is supplied, one generated reference is shared by every line, so the
        // batch stays grouped under one id.
        var referenceId = string.IsNullOrWhiteSpace(input.ReferenceId) ? $"MANUAL_{Guid.NewGuid()}" : input.ReferenceId;
        var notes = input.Notes ?? string.Empty;

        var dtos = new List<CreateJournalDto>();
        foreach (var line in input.Lines)
        {
            // Each line falls back to the entry-level notes when its own notes are blank, and it
            // is posted directly as Posted with no foreign-currency amounts.
            dtos.Add(new CreateJournalDto
            {
                AccountId = line.AccountId,
                RequestDate = requestDate,
                Debit = line.Debit,
                Credit = line.Credit,
                ForeignCurrencyDebit = null,
                ForeignCurrencyCredit = null,
                Notes = string.IsNullOrWhiteSpace(line.Notes) ? notes : line.Notes,
                ReferenceId = referenceId,
                ExchangeRate = 0,
                TransactionType = TransactionTypeEnum.Exchange,
                EntryType = EntryTypeEnum.None,
                Status = JournalStatusEnum.Posted,
                BranchId = line.BranchId,
                RequireBranch = true
            });
        }

        // Reuse the journal creator so batch balance and ReferenceId handling stay unchanged.
        var journalAppService = LazyServiceProvider.LazyGetRequiredService<JournalAppService>();
        // Any failure from the creator is passed back unchanged as this method's errors.
        var result = await journalAppService.CreateAsync(dtos);
        if (result.IsFailed)
            return Result.Fail(result.Errors).ToResultDto();

        return Result.Ok().ToResultDto();
    }
}
