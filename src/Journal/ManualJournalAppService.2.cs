/*
 * Validates and posts a manually entered, multi-line journal entry, and lists the accounts such an
 * entry may post to. PostAsync checks the line count, the balance and the account ids. It then
 * loads the referenced accounts and tests each one against the scope from GetPostableScopeAsync,
 * builds one CreateJournalDto per line under a shared reference id, and hands the batch to
 * JournalAppService. GetPostableAccountsAsync and SearchPostableAccountsAsync query accounts
 * through the same scope, order them by code and map them with MapPostable. The scope is rebuilt
 * from the database on every call and is not kept between calls.
 */
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Localization;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace RenneVel.GeneralLedger.Journal;

/// <summary>
/// Manual-entry posting entry point. Posts a general journal entry (N lines, must balance)
/// through the existing <see cref="JournalAppService.CreateAsync"/> pipeline, so no ledger
/// logic is duplicated here.
/// </summary>
public class ManualJournalAppService : GeneralLedgerAppService, IManualJournalAppService
{
    private readonly IRepository<AccountEntity, Guid> _accountRepository;
    private readonly IStringLocalizer<GeneralLedgerResource> _localizer;

    public ManualJournalAppService(
        IRepository<AccountEntity, Guid> accountRepository,
        IStringLocalizer<GeneralLedgerResource> localizer)
    {
        _accountRepository = accountRepository;
        _localizer = localizer;
    }

    [Authorize(GeneralLedgerPermissions.Journals.Create)]
    public async Task<ResultDto> PostAsync(ManualJournalInput input)
    {
        // A null input, a null line list or a single line fails here, before any database work.
        if (input is null || input.Lines is null || input.Lines.Count < 2)
        {
            return FluentResults.Result.Fail(_localizer["ManualJournalAtLeastTwoLines"]).ToResultDto();
        }

        // The balance check runs before the account check, so an unbalanced entry that also has an
        // empty account id reports the balance error.
        if (!IsBalancedAndPositive(input.Lines))
        {
            return FluentResults.Result.Fail(_localizer["ManualJournalNotBalanced"]).ToResultDto();
        }

        foreach (var line in input.Lines)
        {
            // Guid.Empty counts as a missing account, and the first such line ends validation.
            if (line.AccountId == Guid.Empty)
            {
                return FluentResults.Result.Fail(_localizer["ManualJournalAccountRequired"]).ToResultDto();
            }
        }

        // Validate every referenced account exists in the catalog and lies within the postable scope.
        var scope = await GetPostableScopeAsync();
        // Distinct makes a repeated account appear once in the query, so the ids that come back
        // are unique and the dictionary below cannot hit a duplicate key.
        var referencedIds = input.Lines.Select(l => l.AccountId).Distinct().ToList();
        var queryable = await _accountRepository.GetQueryableAsync();
        var found = await queryable
            .Where(a => referencedIds.Contains(a.Id))
            .Select(a => new { a.Id, a.ParentId })
            .ToListAsync();

        var foundById = found.ToDictionary(a => a.Id, a => a.ParentId);
        foreach (var line in input.Lines)
        {
            // A line whose account was not found fails, as does one outside the scope; either way
            // the whole entry is rejected and nothing is posted.
            if (!foundById.TryGetValue(line.AccountId, out var parentId) || !IsPostable(scope, line.AccountId, parentId))
            {
                return FluentResults.Result.Fail(_localizer["ManualJournalAccountNotPostable"]).ToResultDto();
            }
        }

        // SpecifyKind only relabels the value and does not convert it, so a request time of 10:00
        // stays 10:00, now marked as UTC.
        var requestDate = DateTime.SpecifyKind(input.RequestDate, DateTimeKind.Utc);
        // A blank reference is replaced by one generated value, such as MANUAL_ followed by a new
        // Guid, and every line carries it so the lines belong to one entry.
        var referenceId = string.IsNullOrWhiteSpace(input.ReferenceId)
            ? $"MANUAL_{Guid.NewGuid()}"
            : input.ReferenceId;
        var notes = input.Notes ?? string.Empty;

        // A line's own notes win when they are not blank; otherwise the line takes the header
        // notes, or an empty string when those are null.
        var journalInputs = input.Lines.Select(l => new CreateJournalDto
        {
            AccountId = l.AccountId,
            RequestDate = requestDate,
            Debit = l.Debit,
            Credit = l.Credit,
            ForeignCurrencyDebit = null,
            ForeignCurrencyCredit = null,
            Notes = string.IsNullOrWhiteSpace(l.Notes) ? notes : l.Notes,
            ReferenceId = referenceId,
            ExchangeRate = 0m,
            TransactionType = TransactionTypeEnum.Manual,
            EntryType = EntryTypeEnum.Debit,
            Status = JournalStatusEnum.Pending
        }).ToList();

        // The journal service is resolved from the lazy service provider on each call, so all
        // ledger writing and its own validation stay in CreateAsync.
        var journalAppService = LazyServiceProvider.LazyGetRequiredService<JournalAppService>();
        var result = await journalAppService.CreateAsync(journalInputs);
        // Errors from CreateAsync are passed through unchanged, and success returns an empty Ok
        // with no created data.
        return result.IsFailed
            ? FluentResults.Result.Fail(result.Errors).ToResultDto()
            : FluentResults.Result.Ok().ToResultDto();
    }

    [Authorize(GeneralLedgerPermissions.Journals.Create)]
    public async Task<ResultDto<List<PostableAccountDto>>> GetPostableAccountsAsync()
    {
        var scope = await GetPostableScopeAsync();

        // Direct roots are listed by their own ids, while group roots contribute only their
        // immediate children.
        var directIds = scope.DirectRootIds.ToList();
        // Exclude the patient branch from the parent-group bucket.
        var parentIdsNoPatient = scope.ParentRootIds
            .Where(id => !scope.PatientRootId.HasValue || id != scope.PatientRootId.Value)
            .ToList();

        // The query keeps an account if it is a direct root, or if its parent is one of the group
        // roots left after removing the patient root.
        var queryable = await _accountRepository.GetQueryableAsync();
        var accounts = await queryable
            .Where(a => directIds.Contains(a.Id)
                     || (a.ParentId.HasValue && parentIdsNoPatient.Contains(a.ParentId.Value)))
            .OrderBy(a => a.Code)
            .ToListAsync();

        return FluentResults.Result.Ok(MapPostable(accounts)).ToResultDto();
    }

    [Authorize(GeneralLedgerPermissions.Journals.Create)]
    public async Task<ResultDto<List<PostableAccountDto>>> SearchPostableAccountsAsync(string filter, int maxResults)
    {
        // Any limit outside 1 to 200 falls back to 50, so 0 or 500 becomes 50 while 200 is kept.
        if (maxResults <= 0 || maxResults > 200)
        {
            maxResults = 50;
        }

        var scope = await GetPostableScopeAsync();
        var directIds = scope.DirectRootIds.ToList();
        var parentIds = scope.ParentRootIds.ToList();

        var queryable = await _accountRepository.GetQueryableAsync();
        var query = queryable
            .Where(a => directIds.Contains(a.Id)
                     || (a.ParentId.HasValue && parentIds.Contains(a.ParentId.Value)));

        if (!string.IsNullOrWhiteSpace(filter))
        {
            // The filter is trimmed and lowercased, then matched as a substring of the code,
            // English name or Arabic name, with the columns lowercased inside the query.
            var lower = filter.Trim().ToLower();
            query = query.Where(a =>
                a.Code.ToLower().Contains(lower) ||
                a.EnglishName.ToLower().Contains(lower) ||
                a.ArabicName.ToLower().Contains(lower));
        }

        // Ordering comes before Take, so the limit keeps the accounts with the lowest codes.
        var accounts = await query.OrderBy(a => a.Code).Take(maxResults).ToListAsync();
        return FluentResults.Result.Ok(MapPostable(accounts)).ToResultDto();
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
    /// A postable account is either a root-type (direct) account itself, or a child whose
    /// immediate parent is one of the "group total" root accounts. Strictly one level deep.
    /// </summary>
    private async Task<PostableScope> GetPostableScopeAsync()
    {
        var directRootIdentifiers = new List<string>
        {
            "CapitalAccount",
            "ExpenseAccount",
            "ContractualAdjustment",
            "BadDebtExpense",
            "AllowanceForDoubtfulClaims"
        };

        var parentGroupIdentifiers = new List<string>
        {
            "ExpenseAccount",
            "CashBankAccount",
            "InsurerReceivable",
            "PatientAccount"
        };

        // ExpenseAccount appears in both lists, so Distinct queries it once; its root then lands
        // in both sets, which makes the root itself and its children postable.
        var wanted = directRootIdentifiers.Concat(parentGroupIdentifiers).Distinct().ToList();

        var queryable = await _accountRepository.GetQueryableAsync();
        // Project only Id/Identifier server-side.
        var rows = await queryable
            .Where(a => a.ParentId == null && a.Identifier != null && wanted.Contains(a.Identifier))
            .Select(a => new { a.Id, a.Identifier })
            .ToListAsync();

        // Each row is sorted into the sets by which identifier list names it, and PatientRootId
        // stays null when no patient root exists.
        return new PostableScope
        {
            DirectRootIds = rows.Where(r => directRootIdentifiers.Contains(r.Identifier)).Select(r => r.Id).ToHashSet(),
            ParentRootIds = rows.Where(r => parentGroupIdentifiers.Contains(r.Identifier)).Select(r => r.Id).ToHashSet(),
            PatientRootId = rows.FirstOrDefault(r => r.Identifier == "PatientAccount")?.Id
        };
    }

    /// <summary>
    /// The account's own id is checked against the direct roots first; otherwise only its immediate
    /// parent counts, so a root with no parent that is not a direct root returns false.
    /// </summary>
    private static bool IsPostable(PostableScope scope, Guid accountId, Guid? parentId)
    {
        if (scope.DirectRootIds.Contains(accountId))
        {
            return true;
        }

        return parentId.HasValue && scope.ParentRootIds.Contains(parentId.Value);
    }

    private static bool IsBalancedAndPositive(List<ManualJournalLineInput> lines)
    {
        var debitTotal = lines.Where(x => x.Debit.HasValue && x.Debit.Value > 0).Sum(x => x.Debit.Value);
        var creditTotal = lines.Where(x => x.Credit.HasValue && x.Credit.Value > 0).Sum(x => x.Credit.Value);
        // Only positive amounts count toward the totals and zero values are ignored, while a
        // negative amount on any line rejects the entry. Debits of 100 and 50 against one credit
        // of 150 pass; totals of zero on both sides fail.
        return debitTotal > 0 && debitTotal == creditTotal && !lines.Any(x => x.Debit < 0 || x.Credit < 0);
    }

    /// <summary>
    /// Postable scope: the direct root accounts, the parent group root accounts, and the
    /// <see cref="PatientRootId"/> split out from the generic <see cref="ParentRootIds"/> set.
    /// </summary>
    private sealed class PostableScope
    {
        /// <summary>
        /// The init accessors mean the sets are filled only when the scope is constructed, and each
        /// defaults to empty when not set.
        /// </summary>
        public HashSet<Guid> DirectRootIds { get; init; } = new();
        public HashSet<Guid> ParentRootIds { get; init; } = new();
        public Guid? PatientRootId { get; init; }
    }
}
