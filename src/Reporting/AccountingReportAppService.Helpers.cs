/*
 * Builds accounting report data from accounts, journal postings and expense records. Failures,
 * such as a missing root account, come back as FluentResults errors rather than exceptions. The
 * expense summary takes its total from journal debits minus credits on expense-type accounts, and
 * its per-category breakdown from expense records in the same day range. Branch scoping applies to
 * both parts through BranchScope. The revenue report wraps a summary builder and a mapper, and
 * ApplyPaging and WriteLinesToExcel then shape its lines into a page or a spreadsheet file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Args.Journal;
using RenneVel.GeneralLedger.Expense;
using RenneVel.GeneralLedger.Journal;
using RenneVel.GeneralLedger.Localization;
using FluentResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;

namespace RenneVel.GeneralLedger.Reporting;

public partial class AccountingReportAppService : GeneralLedgerAppService, IAccountingReportAppService
{
    /// <summary>
    /// Flat account row with its parent link, type, postable flag and deleted flag.
    /// </summary>
    private sealed class TrialBalanceAccount
    {
        public Guid Id { get; set; }

        public Guid? ParentId { get; set; }

        public string Code { get; set; } = null!;

        public string? ArabicName { get; set; }

        public string? EnglishName { get; set; }

        public AccountTypeEnum AccountType { get; set; }

        public bool IsPostable { get; set; }

        public bool IsDeleted { get; set; }
    }

    /// <summary>
    /// Debit and credit totals for one account.
    /// </summary>
    private readonly record struct AccountSum(decimal Debit, decimal Credit);

    /// <summary>
    /// Opening, movement and closing debit and credit amounts for one account, combinable with +
    /// and seeded from Zero when summing.
    /// </summary>
    private readonly record struct AccountAmounts(
        decimal OpeningDebit,
        decimal OpeningCredit,
        decimal MovementDebit,
        decimal MovementCredit,
        decimal ClosingDebit,
        decimal ClosingCredit)
    {
        /// <summary>
        /// True only when all six amounts are exactly zero; one nonzero field, such as a closing
        /// credit of 0.01, makes it false.
        /// </summary>
        public bool IsZero => OpeningDebit == decimal.Zero && OpeningCredit == decimal.Zero
            && MovementDebit == decimal.Zero && MovementCredit == decimal.Zero
            && ClosingDebit == decimal.Zero && ClosingCredit == decimal.Zero;

        /// <summary>
        /// Adds field by field. Opening debits of 100 and 50 give 150, and the other five fields
        /// add the same way.
        /// </summary>
        public static AccountAmounts operator +(AccountAmounts left, AccountAmounts right) => new(
            left.OpeningDebit + right.OpeningDebit,
            left.OpeningCredit + right.OpeningCredit,
            left.MovementDebit + right.MovementDebit,
            left.MovementCredit + right.MovementCredit,
            left.ClosingDebit + right.ClosingDebit,
            left.ClosingCredit + right.ClosingCredit);

        public static readonly AccountAmounts Zero = new(
            decimal.Zero, decimal.Zero, decimal.Zero, decimal.Zero, decimal.Zero, decimal.Zero);
    }

    private async Task<Result<RevenueCollectionsReportDto>> BuildReportAsync(GetRevenueCollectionsInput input)
    {
        // Passing default gives a BranchScope with null BranchIds and IncludeUnassigned false, so
        // IsActive is false and no branch filter applies.
        var revenueSummaryResult = await BuildRevenueSummaryAsync(input.DateFrom, input.DateTo, default);
        if (revenueSummaryResult.IsFailed)
            return Result.Fail<RevenueCollectionsReportDto>(revenueSummaryResult.Errors);

        return Result.Ok(AccountingReportMapper.ToReport(revenueSummaryResult.Value));
    }

    private async Task<Result<(decimal TotalExpenses, List<ExpenseCategoryBreakdownLineDto> ByCategory)>> BuildExpenseSummaryAsync(
        DateTime dateFrom,
        DateTime dateTo,
        BranchScope branchScope)
    {
        // A missing expense root fails the whole summary before any totals are queried.
        var expenseRootId = await GetRootAccountIdAsync("ExpenseAccount");
        if (expenseRootId == null)
        {
            return Result.Fail<(decimal, List<ExpenseCategoryBreakdownLineDto>)>("Root account 'ExpenseAccount' not found");
        }

        // Picks every account whose type is Expense, wherever it sits in the tree.
        var expenseAccountIds = await (await _accountRepository.GetQueryableAsync())
            .Where(a => a.AccountType == AccountTypeEnum.Expense)
            .Select(a => a.Id)
            .ToListAsync();

        var dateFromUtc = dateFrom.Date;
        // The range is whole days: dateFrom is cut to midnight and dateTo is pushed to the next
        // midnight, so a dateTo with a 15:30 time still covers that entire day.
        var dateToExclusive = dateTo.Date.AddDays(1);

        // 1. Total expenses from journal debits - credits for expense accounts
        var journalQuery = (await _journalManager.CreateFilteredQuery(
            new JournalCreateFilteredQueryArgs
            {
                RequestDateFrom = dateFromUtc,
                RequestDateTo = dateToExclusive.AddTicks(-1),
                BranchIds = branchScope.BranchIds,
                IncludeUnassignedBranch = branchScope.IncludeUnassigned
            })).Value;

        var scopedJournals = journalQuery
            .AsNoTracking()
            .Where(j => expenseAccountIds.Contains(j.AccountId));
        // GetValueOrDefault turns a null sum, for example when no rows match, into 0.
        var totalDebits = (await scopedJournals.SumAsync(j => (decimal?)j.Debit)).GetValueOrDefault();
        var totalCredits = (await scopedJournals.SumAsync(j => (decimal?)j.Credit)).GetValueOrDefault();
        // Net expense is debits minus credits, so 1200 debited and 200 credited gives 1000,
        // rounded to five decimals.
        var totalExpenses = Math.Round(totalDebits - totalCredits, 5);

        // 2. Breakdown by category from expense records
        var expenseQuery = (await _expenseRepository.GetQueryableAsync())
            .Where(e => e.ExpenseDate >= dateFromUtc && e.ExpenseDate < dateToExclusive);

        if (branchScope.IsActive)
        {
            var branchJournalQuery = await _journalManager.CreateFilteredQuery(new JournalCreateFilteredQueryArgs
            {
                RequestDateFrom = dateFromUtc,
                RequestDateTo = dateToExclusive.AddTicks(-1),
                BranchIds = branchScope.BranchIds,
                IncludeUnassignedBranch = branchScope.IncludeUnassigned
            });
            // This stays a query, so the journal id filter is composed into the expense query and
            // runs when ToListAsync executes.
            var branchJournalIds = branchJournalQuery.Value.Select(j => j.Id);
            expenseQuery = expenseQuery.Where(e => branchJournalIds.Contains(e.JournalId));
        }

        // Records are loaded into memory, and grouping and summing happen client-side.
        var expenseEntities = await expenseQuery.ToListAsync();

        var byCategory = expenseEntities
            .GroupBy(e => e.CategoryId)
            .Select(g => new { CategoryId = g.Key, Amount = g.Sum(x => x.Amount) })
            .ToList();

        var categoryIds = byCategory.Select(x => x.CategoryId).Distinct().ToList();
        // Skips the category lookup when there are no expense rows. A category id with no matching
        // row gets an empty name later.
        var categories = categoryIds.Count > 0
            ? (await(await _expenseCategoryRepository.GetQueryableAsync())
                .Where(c => categoryIds.Contains(c.Id))
                .ToListAsync())
            .ToDictionary(c => c.Id, c => c.Name)
            : [];

        var breakdown = byCategory
            .Select(x => new ExpenseCategoryBreakdownLineDto
            {
                CategoryId = x.CategoryId,
                CategoryName = categories.TryGetValue(x.CategoryId, out var name) ? name : string.Empty,
                Amount = Math.Round(x.Amount, 5)
            })
            .OrderByDescending(x => x.Amount)
            .ToList();

        return Result.Ok((totalExpenses, breakdown));
    }

    private async Task<Guid?> GetRootAccountIdAsync(string identifier)
    {
        // Returns the first account with that identifier, or null when none matches.
        var account = await _accountRepository.FirstOrDefaultAsync(a => a.Identifier == identifier);
        return account?.Id;
    }

    private Task<List<Guid>> GetSubtreeAccountIdsAsync(Guid rootId)
        => AccountTreeBuilder.GetSubtreeAccountIdsAsync(_accountRepository, rootId, includeRoot: true);

    private async Task<List<Guid>> GetReceptionistChildAccountIdsAsync(Guid? receptionistRootId)
    {
        if (receptionistRootId == null)
        {
            // With no root there is nothing to expand, so no query is made.
            return [];
        }

        // includeRoot is false, so only descendants of the root are returned.
        return await AccountTreeBuilder.GetSubtreeAccountIdsAsync(
            _accountRepository,
            receptionistRootId.Value,
            includeRoot: false);
    }

    private static List<RevenueCollectionsLineDto> ApplyPaging(List<RevenueCollectionsLineDto> source, GetRevenueCollectionsInput input)
    {
        // A negative SkipCount is treated as 0. A MaxResultCount of zero or less returns every
        // remaining line, so with 12 lines, skip 10 and take 5 give 2 lines, and skip 12 gives an
        // empty list.
        var skip = Math.Max(0, input.SkipCount);
        var take = input.MaxResultCount > 0 ? input.MaxResultCount : source.Count;
        if (skip >= source.Count)
        {
            return [];
        }

        return source.Skip(skip).Take(take).ToList();
    }

    private void WriteLinesToExcel(List<RevenueCollectionsLineDto> lines, string filePath)
    {
        // FileMode.Create replaces any existing file at that path.
        using var fileStream = new FileStream(filePath, FileMode.Create);
        using var workbook = new XSSFWorkbook();
        var sheet = workbook.CreateSheet("Revenue Collections");

        // Row 0 holds the localized headers, and data rows start at 1, so line i goes to row i +
        // 1.
        var header = sheet.CreateRow(0);
        header.CreateCell(0).SetCellValue(_localizer["Metric"]);
        header.CreateCell(1).SetCellValue(_localizer["Amount"]);

        for (var i = 0; i < lines.Count; i++)
        {
            var row = sheet.CreateRow(i + 1);
            // Each line's Key is a localization key, and its localized text becomes the metric
            // label.
            row.CreateCell(0).SetCellValue(_localizer[lines[i].Key]);
            // The decimal amount is converted to double because that is the numeric type the cell
            // setter takes.
            row.CreateCell(1).SetCellValue((double)lines[i].Amount);
        }

        workbook.Write(fileStream, false);
    }

    /// <summary>
    /// Account identifiers excluded from Current Assets.
    /// </summary>
    private static readonly HashSet<string> NonCurrentAssetIdentifiers =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "FixedAssets",
            "AccumulatedDepreciation",
        };

    /// <summary>
    /// Account identifiers excluded from Current Liabilities.
    /// </summary>
    private static readonly HashSet<string> NonCurrentLiabilityIdentifiers =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly partial record struct BranchScope(Guid[]? BranchIds, bool IncludeUnassigned)
    {
        public bool IsActive => (BranchIds?.Length ?? 0) > 0 || IncludeUnassigned;

        /// <summary>
        /// Guid.Empty entries are dropped and duplicates removed. [Empty, A, A] becomes [A], while
        /// [Empty] or an empty list becomes null, leaving IsActive dependent only on
        /// includeUnassigned.
        /// </summary>
        public static BranchScope From(List<Guid>? branchIds, bool includeUnassigned)
        {
            // Empty/invalid Guids behave identically to an absent list (no scope filter).
            var distinctBranchIds = branchIds?.Where(x => x != Guid.Empty).Distinct().ToArray();
            return new BranchScope(
                distinctBranchIds is { Length: > 0 } ? distinctBranchIds : null,
                includeUnassigned);
        }
    }

    private static ICellStyle GetIndentStyle(int level, ref SheetOutput output, ref SheetStyleCache styles)
    {
        // Styles are cached per level, so repeated rows at one level share a single cell style
        // rather than creating a new one each time.
        if (styles.indentStyles.TryGetValue(level, out var cachedStyle))
        {
            return cachedStyle;
        }

        var style = output.workbook.CreateCellStyle();
        // Indentation is capped at 15, so level 20 renders the same as level 15 while still
        // getting its own cache entry.
        style.Indention = (short)Math.Min(level, 15);
        if (level == 0)
        {
            // Only level 0 gets the root font. Deeper levels keep the default font.
            style.SetFont(styles.rootFont);
        }

        styles.indentStyles[level] = style;
        return style;
    }

    /// <summary>The workbook and per-level style cache that GetIndentStyle works on.</summary>
    private struct SheetOutput { public IWorkbook workbook; }

    private struct SheetStyleCache { public Dictionary<int, ICellStyle> indentStyles; public IFont rootFont; }
}
