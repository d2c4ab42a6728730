/*
 * Builds general-ledger reports from journal entries and the account tree: revenue collections,
 * profit and loss, trial balance, balance sheet, insurer receivable aging and cash/bank
 * reconciliation, plus Excel exports for three of them. Accounts are found by the Identifier of a
 * root account (ParentId null), and a root's balance covers the root and its immediate children,
 * never deeper descendants. BuildRevenueSummaryAsync feeds both the revenue endpoints (through
 * BuildReportAsync) and the profit and loss. The exports call the matching Get or build method and
 * write rows with NPOI to a temp file, which is deleted when the returned stream closes. Date
 * inputs are widened to whole days ending at the last tick of the end date, and amounts are
 * rounded to five decimal places.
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
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using NPOI.XSSF.UserModel;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;

namespace RenneVel.GeneralLedger.Reporting;

/// <summary>
/// Accounting reports: revenue collections, profit and loss, trial balance, balance sheet,
/// insurance AR aging and bank reconciliation.
/// </summary>
public class AccountingReportAppService : GeneralLedgerAppService, IAccountingReportAppService
{
  /// <summary>Notes prefix that marks refund journals, so they can be subtracted from revenue.</summary>
  private const string RefundNotePrefix = "Refund";

  /// <summary>
  /// The journal manager supplies the base journal query, filtered by date and optionally by
  /// account, which each report narrows further. The account repository backs every root and child
  /// lookup, and the expense repositories feed only the category breakdown of the profit and loss.
  /// </summary>
  private readonly IJournalManager _journalManager;
  private readonly IRepository<AccountEntity, Guid> _accountRepository;
  private readonly IRepository<ExpenseEntity, Guid> _expenseRepository;
  private readonly IRepository<ExpenseCategoryEntity, Guid> _expenseCategoryRepository;
  private readonly IStringLocalizer<GeneralLedgerResource> _localizer;

  public AccountingReportAppService(
    IJournalManager journalManager,
    IRepository<AccountEntity, Guid> accountRepository,
    IRepository<ExpenseEntity, Guid> expenseRepository,
    IRepository<ExpenseCategoryEntity, Guid> expenseCategoryRepository,
    IStringLocalizer<GeneralLedgerResource> localizer)
  {
    _journalManager = journalManager;
    _accountRepository = accountRepository;
    _expenseRepository = expenseRepository;
    _expenseCategoryRepository = expenseCategoryRepository;
    _localizer = localizer;
  }

  [Authorize("GeneralLedger.Reports.Revenue")]
  public async Task<ResultDto<PagedResultDto<RevenueCollectionsLineDto>>> GetRevenueCollectionsAsync(
    GetRevenueCollectionsInput input)
  {
    // The paged list, the full report and the export each rebuild the summary from the database on
    // every call; nothing is cached between them.
    Result<RevenueCollectionsReportDto> reportResult = await BuildReportAsync(input);
    if (reportResult.IsFailed)
    {
      return Result.Fail<PagedResultDto<RevenueCollectionsLineDto>>(reportResult.Errors).ToResultDto();
    }

    // TotalCount below is the unpaged line count, so a client can page through all lines the
    // mapper produced from the summary.
    List<RevenueCollectionsLineDto> lines = AccountingReportMapper.ToLines(reportResult.Value.Summary);
    List<RevenueCollectionsLineDto> paged = ApplyPaging(lines, input);

    PagedResultDto<RevenueCollectionsLineDto> page = new PagedResultDto<RevenueCollectionsLineDto>
    {
      Items = paged,
      TotalCount = lines.Count
    };

    return Result.Ok(page).ToResultDto();
  }

  [Authorize("GeneralLedger.Reports.Revenue")]
  public async Task<ResultDto<RevenueCollectionsReportDto>> GetRevenueCollectionsReportAsync(
    GetRevenueCollectionsInput input)
  {
    Result<RevenueCollectionsReportDto> reportResult = await BuildReportAsync(input);
    if (reportResult.IsFailed)
    {
      return Result.Fail<RevenueCollectionsReportDto>(reportResult.Errors).ToResultDto();
    }

    return Result.Ok(reportResult.Value).ToResultDto();
  }

  [Authorize("GeneralLedger.Reports.Revenue")]
  public async Task<IRemoteStreamContent> ExportRevenueCollectionsAsync(GetRevenueCollectionsInput input)
  {
    Result<RevenueCollectionsReportDto> reportResult = await BuildReportAsync(input);
    if (reportResult.IsFailed)
    {
      // In FluentResults a failed result always carries at least one error, so indexing the first
      // is valid; only that message is shown and any further errors are dropped.
      throw new UserFriendlyException(reportResult.Errors[0].Message);
    }

    List<RevenueCollectionsLineDto> lines = AccountingReportMapper.ToLines(reportResult.Value.Summary);

    // The temp file is deleted when the stream, disposed with the response through
    // autoDisposeStream, closes.
    string fileName = Path.GetTempPath() + Guid.NewGuid() + ".xlsx";
    // The workbook is fully written and its file stream disposed inside WriteLinesToExcel before
    // the same path is reopened for reading below.
    WriteLinesToExcel(lines, fileName);

    FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
    // The download name is stamped with the current UTC time to the second, and autoDisposeStream
    // hands disposal of the stream to the response.
    return new RemoteStreamContent(
      stream,
      $"RevenueCollections_{DateTime.UtcNow:yyyyMMdd_HHmmss}.xlsx",
      autoDisposeStream: true);
  }

  [Authorize("GeneralLedger.Reports.BalanceSheet")]
  public async Task<IRemoteStreamContent> ExportBalanceSheetAsync(GetBalanceSheetInput input)
  {
    // The export reuses the on-screen balance sheet, so it shows the same figures, including the
    // synthetic net income line that GetBalanceSheetAsync appends to equity.
    ResultDto<BalanceSheetDto> result = await GetBalanceSheetAsync(input);
    if (!result.IsSuccess || result.Value is null)
    {
      // Falls back to the localized Error text when the result has no error message, for example
      // when it succeeded but carried no value.
      throw new UserFriendlyException(result.Errors?.FirstOrDefault()?.Message ?? _localizer["Error"]);
    }

    BalanceSheetDto bs = result.Value;

    // Grouped in the current-vs-non-current order the on-screen balance sheet uses
    // (BuildBalanceSheetLine / IsNonCurrentRoot), not account-type order.
    List<(string Key, decimal? Amount)> rows = new List<(string Key, decimal? Amount)>
    {
      (_localizer["BalanceSheetTitle"], null),
      (_localizer["BsCurrentAssets"], null),
    };

    // Current assets keep the order GetBalanceSheetAsync left them in, which is by account code;
    // the row label is the account's English name, not a localized string.
    rows.AddRange(bs.Assets
      .Where(a => !a.IsNonCurrent)
      .Select(a => ((string Key, decimal? Amount))(a.EnglishName, a.Amount)));
    rows.Add((_localizer["BsTotalCurrentAssets"], bs.TotalCurrentAssets));

    rows.Add((_localizer["BsNonCurrentAssets"], null));
    // Non-current assets are the roots whose identifier is in NonCurrentAssetIdentifiers, as
    // flagged by IsNonCurrentRoot when the line was built.
    rows.AddRange(bs.Assets
      .Where(a => a.IsNonCurrent)
      .Select(a => ((string Key, decimal? Amount))(a.EnglishName, a.Amount)));
    rows.Add((_localizer["BsTotalNonCurrentAssets"], bs.TotalNonCurrentAssets));

    rows.Add((_localizer["BsTotalAssets"], bs.TotalAssets));

    rows.Add((_localizer["BsCurrentLiabilities"], null));
    // Because NonCurrentLiabilityIdentifiers is empty, every liability line lands in this current
    // section.
    rows.AddRange(bs.Liabilities
      .Where(l => !l.IsNonCurrent)
      .Select(l => ((string Key, decimal? Amount))(l.EnglishName, l.Amount)));
    rows.Add((_localizer["BsTotalCurrentLiabilities"], bs.TotalCurrentLiabilities));

    rows.Add((_localizer["BsNonCurrentLiabilities"], null));
    // With no non-current liability identifiers, this section has only its header, and its total
    // is the sum of no lines, which is 0.
    rows.AddRange(bs.Liabilities
      .Where(l => l.IsNonCurrent)
      .Select(l => ((string Key, decimal? Amount))(l.EnglishName, l.Amount)));
    rows.Add((_localizer["BsTotalNonCurrentLiabilities"], bs.TotalNonCurrentLiabilities));

    rows.Add((_localizer["BsTotalLiabilities"], bs.TotalLiabilities));

    rows.Add((_localizer["BsEquity"], null));
    // Equity has no current or non-current split and includes the net income line, so TotalEquity
    // already contains net income.
    rows.AddRange(bs.Equity.Select(e => ((string Key, decimal? Amount))(e.EnglishName, e.Amount)));
    rows.Add((_localizer["BsTotalEquity"], bs.TotalEquity));

    rows.Add((_localizer["BsTotalLiabilitiesAndEquity"], bs.TotalLiabilitiesAndEquity));

    // The sheet name and file base name are fixed English text; only the column headers and row
    // labels go through the localizer.
    return WriteStatementSheet(
      "Balance Sheet",
      _localizer["BsLineLabel"],
      _localizer["Amount"],
      rows,
      "BalanceSheet");
  }

  [Authorize("GeneralLedger.Reports.ProfitAndLoss")]
  public async Task<IRemoteStreamContent> ExportProfitAndLossAsync(GetProfitAndLossInput input)
  {
    // Reuses the full profit and loss computation, so a missing revenue, discount or expense root
    // surfaces here as a user-facing exception.
    ResultDto<ProfitAndLossDto> result = await GetProfitAndLossAsync(input);
    if (!result.IsSuccess || result.Value is null)
    {
      throw new UserFriendlyException(result.Errors?.FirstOrDefault()?.Message ?? _localizer["Error"]);
    }

    ProfitAndLossDto pl = result.Value;

    // Same layout as the balance sheet export: label in column A, amount in column B,
    // followed by the expense breakdown per category.
    List<(string Key, decimal? Amount)> rows = new List<(string Key, decimal? Amount)>
    {
      (_localizer["ProfitAndLossTitle"], null),
      (_localizer["PlGrossRevenue"], pl.GrossRevenue),
      (_localizer["PlRefunds"], pl.Refunds),
      (_localizer["PlDiscount"], pl.Discount),
      (_localizer["PlContractualAdjustment"], pl.ContractualAdjustment),
      (_localizer["PlNetRevenue"], pl.NetRevenue),
      (_localizer["PlCogs"], pl.Cogs),
      (_localizer["PlGrossProfit"], pl.GrossProfit),
      (_localizer["PlOperatingExpenses"], pl.OperatingExpenses),
      (_localizer["PlOperatingProfit"], pl.OperatingProfit),
      (_localizer["PlOtherGainsLosses"], pl.OtherGainsLosses),
      (_localizer["PlNetProfit"], pl.NetProfit),
      (_localizer["PlExpenseByCategory"], null),
    };

    // Category rows follow the breakdown's order, largest amount first; a category whose record
    // was not found appears with an empty label.
    rows.AddRange(pl.ExpenseByCategory.Select(c => ((string Key, decimal? Amount))(c.CategoryName, c.Amount)));

    return WriteStatementSheet(
      "Profit and Loss",
      _localizer["PlLineLabel"],
      _localizer["Amount"],
      rows,
      "ProfitAndLoss");
  }

  /// <summary>
  /// Shared export writer for Balance Sheet / P&amp;L: <paramref name="rows"/> are
  /// written in the given order, the label in the first column and the amount in the
  /// second; rows with a null amount (section headers) get the label only.
  /// </summary>
  private static IRemoteStreamContent WriteStatementSheet(
    string sheetName,
    string keyHeader,
    string valueHeader,
    List<(string Key, decimal? Amount)> rows,
    string fileBaseName)
  {
    // A new Guid per export gives each call its own temp file, so concurrent exports do not
    // overwrite each other.
    string fileName = Path.GetTempPath() + Guid.NewGuid() + ".xlsx";

    // Both the file stream and the workbook are disposed at the end of this block, so the file is
    // complete on disk before it is reopened below.
    using (FileStream fileStream = new FileStream(fileName, FileMode.Create))
    using (XSSFWorkbook workbook = new XSSFWorkbook())
    {
      NPOI.SS.UserModel.ISheet sheet = workbook.CreateSheet(sheetName);
      // Row 0 holds the two column headers; data rows therefore start at index 1, shifted by one
      // from their position in rows.
      NPOI.SS.UserModel.IRow headerRow = sheet.CreateRow(0);
      headerRow.CreateCell(0).SetCellValue(keyHeader);
      headerRow.CreateCell(1).SetCellValue(valueHeader);

      for (int i = 0; i < rows.Count; i++)
      {
        NPOI.SS.UserModel.IRow dataRow = sheet.CreateRow(i + 1);
        dataRow.CreateCell(0).SetCellValue(rows[i].Key);
        // Section headers carry a null amount and get no cell in column B, so they show blank
        // rather than zero.
        if (rows[i].Amount.HasValue)
        {
          // Spreadsheet numeric cells store doubles, so the decimal is converted and digits beyond
          // double precision are not kept.
          dataRow.CreateCell(1).SetCellValue((double)rows[i].Amount!.Value);
        }
      }

      workbook.Write(fileStream, false);
    }

    // DeleteOnClose ties the temp file's lifetime to this read stream, which RemoteStreamContent
    // disposes after the response is sent.
    FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
    return new RemoteStreamContent(
      stream,
      $"{fileBaseName}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.xlsx",
      autoDisposeStream: true);
  }

  [Authorize("GeneralLedger.Reports.ProfitAndLoss")]
  public async Task<ResultDto<ProfitAndLossDto>> GetProfitAndLossAsync(GetProfitAndLossInput input)
  {
    // The revenue summary fails when the revenue or discount root is missing, and the expense
    // summary when the expense root is missing; either failure ends the report before COGS is
    // read.
    Result<RevenueCollectionsSummaryDto> revenueResult = await BuildRevenueSummaryAsync(input.DateFrom, input.DateTo);
    if (revenueResult.IsFailed)
    {
      return Result.Fail<ProfitAndLossDto>(revenueResult.Errors).ToResultDto();
    }

    Result<(decimal total, List<ExpenseCategoryBreakdownLineDto> breakdown)> expenseResult =
      await BuildExpenseSummaryAsync(input.DateFrom, input.DateTo);
    if (expenseResult.IsFailed)
    {
      return Result.Fail<ProfitAndLossDto>(expenseResult.Errors).ToResultDto();
    }

    // Cost of goods sold: net (debit - credit) of the COGS root subtree over the period.
    decimal cogs = 0;
    var (cogsDebit, cogsCredit) = await SumRootSubtreeAsync("Cogs", input.DateFrom, input.DateTo);
    // Example: COGS subtree debits of 3,200 and credits of 200 in the period give cogs 3,000.
    cogs = Math.Round(cogsDebit - cogsCredit, 5);

    // Other gains/losses: net (credit - debit) of the asset disposal gain/loss subtree;
    // a positive value is a gain, a negative one a loss. A missing root contributes 0.
    decimal otherGainsLosses = 0;
    var (disposalDebit, disposalCredit) = await SumRootSubtreeAsync("AssetDisposalGainLoss", input.DateFrom, input.DateTo);
    // Example: disposal credits of 800 and debits of 300 give +500, a gain; the reverse figures
    // give -500, a loss.
    otherGainsLosses = Math.Round(disposalCredit - disposalDebit, 5);

    decimal netRevenue = revenueResult.Value.NetRevenue;
    decimal totalExpenses = expenseResult.Value.total;
    // Example: net revenue 10,000, cogs 3,000 and total expenses 7,000 give gross profit 7,000 and
    // operating expenses 4,000.
    decimal grossProfit = Math.Round(netRevenue - cogs, 5);
    decimal operatingExpenses = Math.Round(totalExpenses - cogs, 5);
    // Continuing the example, operating profit is 3,000. Cogs is subtracted on both sides and
    // cancels, so operating profit always equals net revenue minus total expenses.
    decimal operatingProfit = Math.Round(grossProfit - operatingExpenses, 5);
    // With other gains of 500, net profit becomes 3,500; a disposal loss lowers it by the same
    // amount.
    decimal netProfit = Math.Round(operatingProfit + otherGainsLosses, 5);

    ProfitAndLossDto dto = new ProfitAndLossDto
    {
      DateFrom = input.DateFrom,
      DateTo = input.DateTo,
      GrossRevenue = revenueResult.Value.GrossRevenue,
      Refunds = revenueResult.Value.Refunds,
      Discount = revenueResult.Value.Discount,
      ContractualAdjustment = revenueResult.Value.ContractualAdjustment,
      NetRevenue = netRevenue,
      Cogs = cogs,
      GrossProfit = grossProfit,
      OperatingExpenses = operatingExpenses,
      OperatingProfit = operatingProfit,
      OtherGainsLosses = otherGainsLosses,
      TotalExpenses = totalExpenses,
      NetProfit = netProfit,
      ExpenseByCategory = expenseResult.Value.breakdown
    };

    return Result.Ok(dto).ToResultDto();
  }

  /// <summary>
  /// Debit and credit totals of every journal dated within <paramref name="dateFrom"/>..<paramref name="dateTo"/>
  /// (inclusive) that is posted to the root account with the given <paramref name="identifier"/>
  /// or to one of its immediate children; (0, 0) when no such root exists.
  /// </summary>
  private async Task<(decimal debit, decimal credit)> SumRootSubtreeAsync(
    string identifier,
    DateTime dateFrom,
    DateTime dateTo)
  {
    // A missing root contributes nothing to the report instead of failing it, which keeps COGS and
    // disposal gains optional for the profit and loss.
    Guid? rootId = await GetRootAccountIdAsync(identifier);
    if (!rootId.HasValue)
    {
      return (0m, 0m);
    }

    IQueryable<AccountEntity> accountQueryable = await _accountRepository.GetQueryableAsync();
    // This stays an IQueryable, so it is used as a subquery inside the journal filter below rather
    // than being loaded first.
    IQueryable<Guid> subtreeIds = accountQueryable
      .Where(a => a.Id == rootId.Value || a.ParentId == rootId.Value)
      .Select(a => a.Id);

    DateTime dateFromUtc = dateFrom.Date;
    // Subtracting one tick from dateToExclusive gives the last instant of dateTo's day, so entries
    // at any time on the end date count. Time parts of both inputs are ignored.
    DateTime dateToExclusive = dateTo.Date.AddDays(1);

    IQueryable<JournalEntity> journalQuery = (await _journalManager.CreateFilteredQuery(
        new JournalCreateFilteredQueryArgs
        {
          RequestDateFrom = dateFromUtc,
          RequestDateTo = dateToExclusive.AddTicks(-1)
        })).Value.AsNoTracking()
      .Where(j => subtreeIds.Contains(j.AccountId));

    // Summing as nullable makes an empty match yield null, which ?? turns into 0.
    decimal debit = await journalQuery.SumAsync(j => (decimal?)j.Debit) ?? 0;
    // Debit and credit totals are read with two separate aggregate queries over the same filter.
    decimal credit = await journalQuery.SumAsync(j => (decimal?)j.Credit) ?? 0;
    return (debit, credit);
  }

  /// <summary>
  /// Trial balance as of a date: the detailed roots (capital, cash/bank, expense, revenue,
  /// discount) are listed together with each of their immediate children as separate lines;
  /// every other root is a single line holding the total of its subtree.
  /// </summary>
  [Authorize("GeneralLedger.Reports.TrialBalance")]
  public async Task<ResultDto<TrialBalanceDto>> GetTrialBalanceAsync(GetTrialBalanceInput input)
  {
    // A null AsOf leaves the upper bound unset, so every journal the manager's query returns
    // counts. Otherwise the bound is the last tick of the AsOf day. There is no lower bound, so
    // balances run from inception.
    IQueryable<JournalEntity> journalQuery = (await _journalManager.CreateFilteredQuery(
        new JournalCreateFilteredQueryArgs { RequestDateTo = input.AsOf?.Date.AddDays(1).AddTicks(-1) })).Value
      .AsNoTracking();

    List<TrialBalanceLineDto> candidates = new List<TrialBalanceLineDto>();
    List<Guid> includedAccountIds = new List<Guid>();
    Dictionary<Guid, AccountEntity> accountsById = new Dictionary<Guid, AccountEntity>();

    // The same identifiers are excluded from the rollup below, so each account appears in exactly
    // one group.
    string[] detailedIdentifiers = new[]
    {
      "CapitalAccount",
      "CashBankAccount",
      "ExpenseAccount",
      "RevenueAccount",
      "DiscountAccount"
    };

    // Detailed roots may be missing for a tenant; those are skipped.
    foreach (string identifier in detailedIdentifiers)
    {
      // Only a root (ParentId null) with this identifier qualifies; if several match, the first
      // one returned is used.
      var root = await _accountRepository.FirstOrDefaultAsync(a => a.Identifier == identifier && a.ParentId == null);
      if (root is null) continue;
      includedAccountIds.Add(root.Id);
      accountsById[root.Id] = root;

      // Only direct children are loaded; their own children get no line and are not summed
      // anywhere in this report.
      List<AccountEntity> children = await (await _accountRepository.GetQueryableAsync())
          .Where(a => a.ParentId == root.Id)
          .ToListAsync();
      foreach (AccountEntity child in children)
      {
        includedAccountIds.Add(child.Id);
        accountsById[child.Id] = child;
      }
    }

    if (includedAccountIds.Count > 0)
    {
      // Balances are grouped by the exact account id, so a detailed root's line holds only entries
      // posted to the root itself, and each child's entries appear only on that child's line.
      var rawBalances = await journalQuery
          .Where(j => includedAccountIds.Contains(j.AccountId))
          .GroupBy(j => j.AccountId)
          .Select(g => new
          {
            AccountId = g.Key,
            Debit = g.Sum(x => (decimal?)x.Debit) ?? 0,
            Credit = g.Sum(x => (decimal?)x.Credit) ?? 0
          })
          .ToListAsync();

      // Keys come from GroupBy and are unique, so neither ToDictionary call can meet a duplicate
      // key.
      Dictionary<Guid, decimal> debits = rawBalances.ToDictionary(x => x.AccountId, x => x.Debit);
      Dictionary<Guid, decimal> credits = rawBalances.ToDictionary(x => x.AccountId, x => x.Credit);

      foreach (Guid accountId in includedAccountIds)
      {
        AccountEntity account = accountsById[accountId];
        // An included account with no journals up to AsOf still gets a line, with zero debit and
        // credit balances.
        decimal debit = debits.TryGetValue(accountId, out decimal d) ? d : 0m;
        decimal credit = credits.TryGetValue(accountId, out decimal c) ? c : 0m;
        candidates.Add(BuildTrialBalanceLine(account, debit, credit));
      }
    }

    // Every other root is rolled up over its subtree.
    IQueryable<AccountEntity> accountQueryable = await _accountRepository.GetQueryableAsync();
    // The explicit null test keeps roots without an identifier. In SQL, a null in a NOT IN
    // comparison evaluates to unknown, so those roots would otherwise be dropped.
    var nonDetailedRoots = await accountQueryable
        .Where(a => a.ParentId == null && (a.Identifier == null || !detailedIdentifiers.Contains(a.Identifier)))
        .ToListAsync();

    foreach (AccountEntity root in nonDetailedRoots)
    {
      // Same subtree rule as SumRootSubtreeAsync: the root plus its direct children, rolled into a
      // single line for the root.
      IQueryable<Guid> subtreeIds = accountQueryable
        .Where(a => a.Id == root.Id || a.ParentId == root.Id)
        .Select(a => a.Id);

      IQueryable<JournalEntity> subtreeJournals = journalQuery
        .Where(j => subtreeIds.Contains(j.AccountId));

      // Each rolled-up root costs two aggregate queries, so the query count grows with the number
      // of roots.
      decimal debit = await subtreeJournals.SumAsync(j => (decimal?)j.Debit) ?? 0;
      decimal credit = await subtreeJournals.SumAsync(j => (decimal?)j.Credit) ?? 0;
      candidates.Add(BuildTrialBalanceLine(root, debit, credit));
    }

    // Lines from both groups are merged and ordered by account code, regardless of which group
    // produced them.
    var finalLines = candidates.OrderBy(x => x.Code).ToList();

    TrialBalanceDto dto = new TrialBalanceDto
    {
      AsOf = input.AsOf,
      Lines = finalLines,
      TotalDebits = Math.Round(finalLines.Sum(x => x.DebitBalance), 5),
      TotalCredits = Math.Round(finalLines.Sum(x => x.CreditBalance), 5)
    };

    return Result.Ok(dto).ToResultDto();
  }

  private static TrialBalanceLineDto BuildTrialBalanceLine(AccountEntity account, decimal debit, decimal credit)
  {
    // Example: debits 500 and credits 800 give a net of -300, a DebitBalance of 0 and a
    // CreditBalance of 300; a net of 0 gives zero on both sides.
    decimal net = debit - credit;
    return new TrialBalanceLineDto
    {
      AccountId = account.Id,
      Code = account.Code,
      EnglishName = account.EnglishName,
      AccountType = account.AccountType,
      Net = Math.Round(net, 5),
      DebitBalance = Math.Round(net > 0 ? net : 0m, 5),
      CreditBalance = Math.Round(net < 0 ? -net : 0m, 5)
    };
  }

  [Authorize("GeneralLedger.Reports.BalanceSheet")]
  public async Task<ResultDto<BalanceSheetDto>> GetBalanceSheetAsync(GetBalanceSheetInput input)
  {
    // Same as the trial balance: everything up to the last tick of AsOf, or with no upper bound
    // when AsOf is null, and no lower bound.
    IQueryable<JournalEntity> journalQuery = (await _journalManager.CreateFilteredQuery(
        new JournalCreateFilteredQueryArgs { RequestDateTo = input.AsOf?.Date.AddDays(1).AddTicks(-1) })).Value
      .AsNoTracking();

    IQueryable<AccountEntity> accountQueryable = await _accountRepository.GetQueryableAsync();
    List<AccountEntity> roots = await accountQueryable
      .Where(a => a.ParentId == null)
      .ToListAsync();

    BalanceSheetDto dto = new BalanceSheetDto { AsOf = input.AsOf };
    decimal revenueCreditNet = 0;
    decimal expenseDebitNet = 0;

    // Every root, whatever its type, is summed over itself and its direct children, then routed by
    // account type.
    foreach (AccountEntity root in roots)
    {
      IQueryable<Guid> subtreeIds = accountQueryable
        .Where(a => a.Id == root.Id || a.ParentId == root.Id)
        .Select(a => a.Id);

      IQueryable<JournalEntity> subtreeJournals = journalQuery
        .Where(j => subtreeIds.Contains(j.AccountId));

      decimal debit = await subtreeJournals.SumAsync(j => (decimal?)j.Debit) ?? 0;
      decimal credit = await subtreeJournals.SumAsync(j => (decimal?)j.Credit) ?? 0;
      // net is debit minus credit. Liability and equity lines flip its sign so their normal credit
      // balances show as positive amounts.
      decimal net = debit - credit;

      switch (root.AccountType)
      {
        case AccountTypeEnum.Asset:
          dto.Assets.Add(BuildBalanceSheetLine(root, net));
          break;
        case AccountTypeEnum.Liability:
          dto.Liabilities.Add(BuildBalanceSheetLine(root, -net));
          break;
        case AccountTypeEnum.Equity:
          dto.Equity.Add(BuildBalanceSheetLine(root, -net));
          break;
        case AccountTypeEnum.Revenue:
          // Revenue and expense roots get no line; their nets feed net income instead. Roots of
          // any type not handled here contribute nothing.
          revenueCreditNet += -net;
          break;
        case AccountTypeEnum.Expense:
          expenseDebitNet += net;
          break;
      }
    }

    // Example: revenue subtrees whose credits exceed debits by 12,000 and expense subtrees whose
    // debits exceed credits by 9,000 give net income 3,000.
    dto.NetIncome = Math.Round(revenueCreditNet - expenseDebitNet, 5);

    // Net income surfaced as an equity-section line so TotalLiabilitiesAndEquity ties to TotalAssets for a balanced book.
    dto.Equity.Add(new BalanceSheetLineDto
    {
      AccountId = Guid.Empty,
      Code = "ZZ-NETINCOME",
      EnglishName = "Net income (inception to date)",
      AccountType = AccountTypeEnum.Equity,
      Amount = dto.NetIncome
    });

    // Sorting happens after the net income line is added, so that line takes whatever place its
    // Code gives it among the equity lines. Its Guid.Empty AccountId marks it as not being a real
    // account.
    dto.Assets = dto.Assets.OrderBy(x => x.Code).ToList();
    dto.Liabilities = dto.Liabilities.OrderBy(x => x.Code).ToList();
    dto.Equity = dto.Equity.OrderBy(x => x.Code).ToList();

    // TotalEquity, computed two lines below, includes the net income line because it was added to
    // Equity before summing.
    dto.TotalAssets = Math.Round(dto.Assets.Sum(x => x.Amount), 5);
    dto.TotalLiabilities = Math.Round(dto.Liabilities.Sum(x => x.Amount), 5);
    dto.TotalEquity = Math.Round(dto.Equity.Sum(x => x.Amount), 5);

    // Current vs non-current split for assets and liabilities (see IsNonCurrentRoot).
    dto.TotalNonCurrentAssets = Math.Round(dto.Assets
      .Where(x => x.IsNonCurrent)
      .Sum(x => x.Amount), 5);
    // Current totals are the lines not flagged non-current, so current plus non-current equals the
    // section total up to rounding.
    dto.TotalCurrentAssets = Math.Round(dto.Assets
      .Where(x => !x.IsNonCurrent)
      .Sum(x => x.Amount), 5);

    dto.TotalNonCurrentLiabilities = Math.Round(dto.Liabilities
      .Where(x => x.IsNonCurrent)
      .Sum(x => x.Amount), 5);
    dto.TotalCurrentLiabilities = Math.Round(dto.Liabilities
      .Where(x => !x.IsNonCurrent)
      .Sum(x => x.Amount), 5);

    dto.TotalLiabilitiesAndEquity = Math.Round(dto.TotalLiabilities + dto.TotalEquity, 5);
    // A gap under 0.01 still counts as balanced, which absorbs rounding at the fifth decimal
    // across many lines.
    dto.IsBalanced = Math.Abs(dto.TotalAssets - dto.TotalLiabilitiesAndEquity) < 0.01m;

    return Result.Ok(dto).ToResultDto();
  }

  private static BalanceSheetLineDto BuildBalanceSheetLine(AccountEntity account, decimal amount)
  {
    // IsNonCurrent is derived from the root's identifier here; the synthetic net income line is
    // built separately and does not pass through this method.
    return new BalanceSheetLineDto
    {
      AccountId = account.Id,
      Code = account.Code,
      EnglishName = account.EnglishName,
      AccountType = account.AccountType,
      Amount = Math.Round(amount, 5),
      IsNonCurrent = IsNonCurrentRoot(account)
    };
  }

  private static bool IsNonCurrentRoot(AccountEntity account)
  {
    // Only asset and liability roots can be non-current, and only when their identifier is in the
    // matching set, compared ignoring case. A root without an identifier is always current.
    return account.AccountType switch
    {
      AccountTypeEnum.Asset =>
        account.Identifier is not null && NonCurrentAssetIdentifiers.Contains(account.Identifier),
      AccountTypeEnum.Liability =>
        account.Identifier is not null && NonCurrentLiabilityIdentifiers.Contains(account.Identifier),
      _ => false
    };
  }

  [Authorize("GeneralLedger.Reports.ArAging")]
  public async Task<ResultDto<ArAgingReportDto>> GetInsuranceArAgingAsync(GetArAgingInput input)
  {
    // A missing AsOf defaults to today's UTC date. Any time part is dropped, and entries up to the
    // last tick of that day count.
    DateTime asOf = (input.AsOf ?? DateTime.UtcNow).Date;
    DateTime dateToEnd = asOf.AddDays(1).AddTicks(-1);
    Guid? insurerRootId = await GetRootAccountIdAsync("InsurerReceivable");
    // A missing insurer receivable root, like a root with no payer accounts below, yields an empty
    // report rather than an error.
    if (!insurerRootId.HasValue)
    {
      return Result.Ok(new ArAgingReportDto { AsOf = asOf }).ToResultDto();
    }

    IQueryable<AccountEntity> accountQueryable = await _accountRepository.GetQueryableAsync();
    // Each direct child of the insurer root is one payer line; deeper accounts are not aged.
    var payers = await accountQueryable
        .Where(a => a.ParentId == insurerRootId.Value)
        .Select(a => new { a.Id, a.Code, a.EnglishName })
        .ToListAsync();

    if (payers.Count == 0)
    {
      return Result.Ok(new ArAgingReportDto { AsOf = asOf }).ToResultDto();
    }

    List<Guid> payerIds = payers.Select(p => p.Id).ToList();

    IQueryable<JournalEntity> journalQueryable = (await _journalManager.CreateFilteredQuery(
      new JournalCreateFilteredQueryArgs { RequestDateTo = dateToEnd })).Value.AsNoTracking();

    // All payer entries from inception to asOf are loaded into memory, because FIFO matching needs
    // each payer's full history, not just the period.
    var entries = await journalQueryable
      .Where(j => payerIds.Contains(j.AccountId))
      .Select(j => new { j.AccountId, j.RequestDate, j.Debit, j.Credit })
      .ToListAsync();

    // A lookup returns an empty sequence for a payer with no entries; that payer ages to all zeros
    // and is then skipped by the total check.
    var grouped = entries.ToLookup(e => e.AccountId);
    List<ArAgingLineDto> lines = new List<ArAgingLineDto>();

    foreach (var payer in payers)
    {
      (decimal Current, decimal Days31To60, decimal Days61To90, decimal Over90) split = AgePayerOpenItems(
        grouped[payer.Id].Select(e => (e.RequestDate, e.Debit, e.Credit)), asOf);

      decimal total = Math.Round(split.Current + split.Days31To60 + split.Days61To90 + split.Over90, 5);
      // Payers whose buckets net to less than 0.005 in absolute value are treated as settled and
      // left out. A net credit total at or beyond that size is kept as a negative line.
      if (Math.Abs(total) < 0.005m)
      {
        continue;
      }

      lines.Add(new ArAgingLineDto
      {
        AccountId = payer.Id,
        Code = payer.Code,
        EnglishName = payer.EnglishName,
        Current = Math.Round(split.Current, 5),
        Days31To60 = Math.Round(split.Days31To60, 5),
        Days61To90 = Math.Round(split.Days61To90, 5),
        Over90 = Math.Round(split.Over90, 5),
        Total = total
      });
    }

    // Largest total first, and the report totals are sums over the kept lines only.
    List<ArAgingLineDto> ordered = lines.OrderByDescending(x => x.Total).ToList();
    ArAgingReportDto dto = new ArAgingReportDto
    {
      AsOf = asOf,
      Lines = ordered,
      TotalCurrent = Math.Round(ordered.Sum(x => x.Current), 5),
      TotalDays31To60 = Math.Round(ordered.Sum(x => x.Days31To60), 5),
      TotalDays61To90 = Math.Round(ordered.Sum(x => x.Days61To90), 5),
      TotalOver90 = Math.Round(ordered.Sum(x => x.Over90), 5),
      GrandTotal = Math.Round(ordered.Sum(x => x.Total), 5)
    };

    return Result.Ok(dto).ToResultDto();
  }

  /// <summary>
  /// FIFO aging for one payer: rows are taken oldest first (debits before credits on the
  /// same date); each debit is queued as an open charge and each credit clears the oldest
  /// open charges, partially if needed. Credit left over once no charge is open is held as
  /// unapplied and subtracted from the current bucket. Remaining charges are bucketed by
  /// the days between their date and <paramref name="asOf"/>: up to 30, 31-60, 61-90, over 90.
  /// </summary>
  private static (decimal Current, decimal Days31To60, decimal Days61To90, decimal Over90) AgePayerOpenItems(
    IEnumerable<(DateTime RequestDate, decimal Debit, decimal Credit)> rows,
    DateTime asOf)
  {
    // ThenBy sorts rows without credit ahead of rows with credit on the same date, so a payment
    // dated the same day as a charge can clear that charge.
    List<(DateTime RequestDate, decimal Debit, decimal Credit)> ordered = rows
      .OrderBy(r => r.RequestDate)
      .ThenBy(r => r.Credit > 0 ? 1 : 0)
      .ToList();

    // Used as a queue: new charges are appended at the end, and credits consume them from the
    // front, oldest first.
    LinkedList<(DateTime Date, decimal Remaining)> stack = new LinkedList<(DateTime Date, decimal Remaining)>();
    decimal unapplied = 0;

    foreach ((DateTime requestDate, decimal debit, decimal credit) in ordered)
    {
      if (debit > 0)
      {
        // A row carrying both a debit and a credit queues its debit first, so its own credit can
        // clear it in the loop below.
        stack.AddLast((requestDate, debit));
      }

      decimal remaining = credit;
      // Example: charges of 100 and then 50 are queued, and a credit of 120 removes the 100 and
      // leaves the 50 charge at 30.
      while (remaining > 0 && stack.First is not null)
      {
        (DateTime chargeDate, decimal chargeRemaining) = stack.First.Value;
        // The comparison is strict, so a credit exactly equal to the oldest charge removes that
        // node instead of leaving a zero remainder.
        if (chargeRemaining > remaining)
        {
          stack.First.Value = (chargeDate, chargeRemaining - remaining);
          remaining = 0;
        }
        else
        {
          remaining -= chargeRemaining;
          stack.RemoveFirst();
        }
      }

      // Credit beyond all open charges is held in unapplied rather than queued. Later debits are
      // still queued in full, so earlier unapplied credit never clears them.
      if (remaining > 0)
      {
        unapplied += remaining;
      }
    }

    decimal current = 0, d31to60 = 0, d61to90 = 0, over90 = 0;
    foreach ((DateTime chargeDate, decimal chargeRemaining) in stack)
    {
      // Days are counted between calendar dates. Exactly 30 days is still current; a charge 45
      // days before asOf falls in 31-60, and one 91 days before falls in over 90.
      int agingDays = (asOf.Date - chargeDate.Date).Days;
      if (agingDays <= 30)
      {
        current += chargeRemaining;
      }
      else if (agingDays <= 60)
      {
        d31to60 += chargeRemaining;
      }
      else if (agingDays <= 90)
      {
        d61to90 += chargeRemaining;
      }
      else
      {
        over90 += chargeRemaining;
      }
    }

    current -= unapplied; // Unapplied credit reduces the current bucket.

    // current can end up negative when unapplied credit exceeds the current charges; the older
    // buckets are never reduced by it.
    return (current, d31to60, d61to90, over90);
  }

  [Authorize("GeneralLedger.Reports.BankReconciliation")]
  public async Task<ResultDto<BankReconciliationReportDto>> GetBankReconciliationAsync(
    GetBankReconciliationInput input)
  {
    // The account is first found by id, then checked against the cash/bank root, so an unknown id
    // and a wrong account type give different errors.
    AccountEntity? account = await _accountRepository.FirstOrDefaultAsync(a => a.Id == input.CashBankAccountId);
    if (account is null)
    {
      return Result.Fail<BankReconciliationReportDto>("Cash/Bank account not found").ToResultDto();
    }

    // A Cash/Bank account is the cash/bank root itself or one of its immediate children.
    Guid? cashBankRootId = await GetRootAccountIdAsync("CashBankAccount");
    // Only the root or a direct child qualifies; a deeper descendant of the cash/bank root is
    // rejected.
    bool isCashBankAccount = cashBankRootId.HasValue
      && (account.Id == cashBankRootId.Value || account.ParentId == cashBankRootId.Value);

    if (!cashBankRootId.HasValue || !isCashBankAccount)
    {
      return Result.Fail<BankReconciliationReportDto>("Account is not a Cash/Bank account").ToResultDto();
    }

    // Example: FromDate at 15:00 becomes midnight of that day, and ToDate becomes the last tick of
    // its day, so both ends are inclusive whole days.
    DateTime dateFrom = input.FromDate.Date;
    DateTime dateToEnd = input.ToDate.Date.AddDays(1).AddTicks(-1);

    // The opening balance covers every entry for this account from inception up to the tick before
    // FromDate's day starts.
    IQueryable<JournalEntity> openingQueryable = (await _journalManager.CreateFilteredQuery(
        new JournalCreateFilteredQueryArgs
        {
          AccountId = input.CashBankAccountId,
          RequestDateTo = dateFrom.AddTicks(-1)
        })).Value
      .AsNoTracking();

    decimal openingDebit = await openingQueryable.SumAsync(j => (decimal?)j.Debit) ?? 0;
    decimal openingCredit = await openingQueryable.SumAsync(j => (decimal?)j.Credit) ?? 0;
    // Example: prior debits of 5,000 and credits of 4,000 give an opening balance of 1,000.
    decimal openingBalance = Math.Round(openingDebit - openingCredit, 5);

    // The range covers FromDate's first tick through ToDate's last tick, for this account only.
    IQueryable<JournalEntity> rangeQueryable = (await _journalManager.CreateFilteredQuery(
        new JournalCreateFilteredQueryArgs
        {
          AccountId = input.CashBankAccountId,
          RequestDateFrom = dateFrom,
          RequestDateTo = dateToEnd
        })).Value;

    // CreationTime only breaks ties between entries of the same date; it is not returned.
    var rows = await rangeQueryable
      .AsNoTracking()
      .OrderBy(j => j.RequestDate)
      .ThenBy(j => j.CreationTime)
      .Select(j => new { j.RequestDate, j.EntryType, j.ReferenceId, j.Notes, j.Debit, j.Credit })
      .ToListAsync();

    List<BankReconciliationLineDto> lines = new List<BankReconciliationLineDto>();
    decimal runningBalance = openingBalance;
    decimal totalDebit = 0;
    decimal totalCredit = 0;

    foreach (var row in rows)
    {
      // Example: from an opening balance of 1,000, a 200 debit gives 1,200, then a 50 credit gives
      // 1,150. Each step is rounded as it is stored.
      runningBalance = Math.Round(runningBalance + row.Debit - row.Credit, 5);
      // Period totals accumulate unrounded and are rounded only when the report is built.
      totalDebit += row.Debit;
      totalCredit += row.Credit;
      lines.Add(new BankReconciliationLineDto
      {
        Date = row.RequestDate,
        EntryType = row.EntryType,
        Reference = row.ReferenceId,
        Notes = row.Notes,
        Debit = Math.Round(row.Debit, 5),
        Credit = Math.Round(row.Credit, 5),
        RunningBalance = runningBalance
      });
    }

    BankReconciliationReportDto dto = new BankReconciliationReportDto
    {
      CashBankAccountId = account.Id,
      AccountCode = account.Code,
      AccountName = account.EnglishName,
      FromDate = dateFrom,
      ToDate = input.ToDate.Date,
      OpeningBalance = openingBalance,
      Lines = lines,
      TotalDebit = Math.Round(totalDebit, 5),
      TotalCredit = Math.Round(totalCredit, 5),
      ClosingBalance = Math.Round(openingBalance + totalDebit - totalCredit, 5)
    };

    return Result.Ok(dto).ToResultDto();
  }

  /// <summary>
  /// Shared by the revenue list, report and export; shaping the summary into the report is left to
  /// AccountingReportMapper.
  /// </summary>
  private async Task<Result<RevenueCollectionsReportDto>> BuildReportAsync(GetRevenueCollectionsInput input)
  {
    Result<RevenueCollectionsSummaryDto> revenueSummaryResult = await BuildRevenueSummaryAsync(input.DateFrom, input.DateTo);
    if (revenueSummaryResult.IsFailed)
    {
      return Result.Fail<RevenueCollectionsReportDto>(revenueSummaryResult.Errors);
    }

    return Result.Ok(AccountingReportMapper.ToReport(revenueSummaryResult.Value));
  }

  private async Task<Result<RevenueCollectionsSummaryDto>> BuildRevenueSummaryAsync(
    DateTime dateFrom,
    DateTime dateTo)
  {
    // Revenue and discount roots are required and fail the summary when absent; contractual
    // adjustment and receptionist roots are optional and count as 0.
    Guid? revenueAccountId = await GetRootAccountIdAsync("RevenueAccount");
    if (!revenueAccountId.HasValue)
    {
      return Result.Fail<RevenueCollectionsSummaryDto>("Root account 'RevenueAccount' not found");
    }

    Guid? discountAccountId = await GetRootAccountIdAsync("DiscountAccount");
    if (!discountAccountId.HasValue)
    {
      return Result.Fail<RevenueCollectionsSummaryDto>("Root account 'DiscountAccount' not found");
    }

    // The contractual adjustment root is optional; a missing root counts as 0.
    Guid? contractualAdjustmentAccountId = await GetRootAccountIdAsync("ContractualAdjustment");

    Guid? receptionistRootId = await GetRootAccountIdAsync("ReceptionistAccount");

    // Collections are debits on the receptionist root's direct children; without that root the
    // list is empty and collections are 0.
    List<Guid> collectionAccountIds = await GetReceptionistChildAccountIdsAsync(receptionistRootId);

    DateTime dateFromUtc = dateFrom.Date;
    DateTime dateToExclusive = dateTo.Date.AddDays(1);

    IQueryable<JournalEntity> journalQuery = (await _journalManager.CreateFilteredQuery(
        new JournalCreateFilteredQueryArgs
        {
          RequestDateFrom = dateFromUtc,
          RequestDateTo = dateToExclusive.AddTicks(-1)
        })).Value.AsNoTracking();

    // Only credits posted directly to the revenue root count, not entries on its children.
    decimal grossRevenue = await journalQuery
      .Where(j => j.AccountId == revenueAccountId.Value && j.Credit > 0)
      .SumAsync(j => (decimal?)j.Credit) ?? 0;

    // Refunds are credits on the revenue account whose notes start with the refund prefix.
    decimal refunds = await journalQuery
      .Where(j => j.AccountId == revenueAccountId.Value && j.Credit > 0 && j.Notes != null && j.Notes.StartsWith(RefundNotePrefix))
      .SumAsync(j => (decimal?)j.Credit) ?? 0;

    // Discount is the debits posted directly to the discount root in the period.
    decimal discount = await journalQuery
      .Where(j => j.AccountId == discountAccountId.Value && j.Debit > 0)
      .SumAsync(j => (decimal?)j.Debit) ?? 0;

    decimal contractualAdjustment = contractualAdjustmentAccountId.HasValue
      ? await journalQuery
          .Where(j => j.AccountId == contractualAdjustmentAccountId.Value && j.Debit > 0)
          .SumAsync(j => (decimal?)j.Debit) ?? 0
      : 0m;

    // The empty-list case skips the query and gives 0.
    decimal collectionsPlusAdjustments = collectionAccountIds.Count > 0
      ? await journalQuery
          .Where(j => collectionAccountIds.Contains(j.AccountId) && j.Debit > 0)
          .SumAsync(j => (decimal?)j.Debit) ?? 0
      : 0m;

    // Example: gross 10,000, refunds 500, discount 300 and contractual adjustment 200 give net
    // revenue 9,000.
    decimal netRevenue = grossRevenue - refunds - discount - contractualAdjustment;

    // Net revenue is derived from the unrounded parts and only then rounded, like every other
    // field.
    RevenueCollectionsSummaryDto dto = new RevenueCollectionsSummaryDto(
      Math.Round(grossRevenue, 5),
      Math.Round(refunds, 5),
      Math.Round(discount, 5),
      Math.Round(contractualAdjustment, 5),
      Math.Round(netRevenue, 5),
      Math.Round(collectionsPlusAdjustments, 5));

    return Result.Ok(dto);
  }

  private async Task<Result<(decimal total, List<ExpenseCategoryBreakdownLineDto> breakdown)>>
    BuildExpenseSummaryAsync(DateTime dateFrom, DateTime dateTo)
  {
    // The expense root is only checked for existence; the totals cover every account of type
    // Expense anywhere in the tree, not just this root's subtree.
    Guid? expenseRootId = await GetRootAccountIdAsync("ExpenseAccount");
    if (!expenseRootId.HasValue)
    {
      return Result.Fail<(decimal, List<ExpenseCategoryBreakdownLineDto>)>("Root account 'ExpenseAccount' not found");
    }

    List<Guid> expenseAccountIds = await (await _accountRepository.GetQueryableAsync())
      .Where(a => a.AccountType == AccountTypeEnum.Expense)
      .Select(a => a.Id)
      .ToListAsync();

    DateTime dateFromUtc = dateFrom.Date;
    DateTime dateToExclusive = dateTo.Date.AddDays(1);

    IQueryable<JournalEntity> journalQuery = (await _journalManager.CreateFilteredQuery(
        new JournalCreateFilteredQueryArgs
        {
          RequestDateFrom = dateFromUtc,
          RequestDateTo = dateToExclusive.AddTicks(-1)
        })).Value.AsNoTracking();

    IQueryable<JournalEntity> scopedJournals = journalQuery
      .Where(j => expenseAccountIds.Contains(j.AccountId));

    // Total expenses are net debits minus credits over those accounts in the period.
    decimal totalDebits = await scopedJournals.SumAsync(j => (decimal?)j.Debit) ?? 0;
    decimal totalCredits = await scopedJournals.SumAsync(j => (decimal?)j.Credit) ?? 0;
    decimal totalExpenses = Math.Round(totalDebits - totalCredits, 5);

    // Expenses of the period are grouped by category in memory.
    List<ExpenseEntity> expenseEntities = await (await _expenseRepository.GetQueryableAsync())
      .Where(e => e.ExpenseDate >= dateFromUtc && e.ExpenseDate < dateToExclusive)
      .ToListAsync();

    // Category amounts come from expense records dated in the period, not from journals, so the
    // breakdown need not add up to totalExpenses.
    var byCategory = expenseEntities
      .GroupBy(e => e.CategoryId)
      .Select(g => new { CategoryId = g.Key, Amount = g.Sum(x => x.Amount) })
      .ToList();

    // Names for all categories are fetched in one query, which is skipped when the period has no
    // expenses.
    List<Guid> categoryIds = byCategory.Select(x => x.CategoryId).Distinct().ToList();
    Dictionary<Guid, string> categories = categoryIds.Count > 0
      ? (await (await _expenseCategoryRepository.GetQueryableAsync())
          .Where(c => categoryIds.Contains(c.Id))
          .ToListAsync()).ToDictionary(c => c.Id, c => c.Name)
      : new Dictionary<Guid, string>();

    // A category with no matching record gets an empty name, and lines are ordered by amount,
    // largest first.
    List<ExpenseCategoryBreakdownLineDto> breakdown = byCategory
      .Select(x => new ExpenseCategoryBreakdownLineDto
      {
        CategoryId = x.CategoryId,
        CategoryName = categories.TryGetValue(x.CategoryId, out string? name) ? name : string.Empty,
        Amount = Math.Round(x.Amount, 5)
      })
      .OrderByDescending(x => x.Amount)
      .ToList();

    return Result.Ok((totalExpenses, breakdown));
  }

  private async Task<Guid?> GetRootAccountIdAsync(string identifier)
  {
    // A root is an account with this identifier and no parent; if several match, the first
    // returned is used, and none gives null.
    AccountEntity? account = await _accountRepository.FirstOrDefaultAsync(
      a => a.Identifier == identifier && a.ParentId == null);
    return account?.Id;
  }

  private async Task<List<Guid>> GetReceptionistChildAccountIdsAsync(Guid? receptionistRootId)
  {
    // Without a receptionist root there are no collection accounts.
    if (!receptionistRootId.HasValue)
    {
      return new List<Guid>();
    }

    return await (await _accountRepository.GetQueryableAsync())
      .Where(a => a.ParentId == receptionistRootId.Value)
      .Select(a => a.Id)
      .ToListAsync();
  }

  /// <summary>
  /// Asset roots reported as non-current on the balance sheet.
  /// </summary>
  private static readonly HashSet<string> NonCurrentAssetIdentifiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
  {
    "FixedAssets",
    "AccumulatedDepreciation"
  };

  /// <summary>
  /// Liability roots reported as non-current on the balance sheet; empty, so every
  /// liability line is current.
  /// </summary>
  private static readonly HashSet<string> NonCurrentLiabilityIdentifiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

  private static List<RevenueCollectionsLineDto> ApplyPaging(
    List<RevenueCollectionsLineDto> source,
    GetRevenueCollectionsInput input)
  {
    // A negative skip is treated as 0, and a non-positive MaxResultCount returns every remaining
    // line. Example: 12 lines with SkipCount 10 and MaxResultCount 5 give the last 2; SkipCount 12
    // gives an empty list.
    int skipCount = Math.Max(0, input.SkipCount);
    int takeCount = input.MaxResultCount > 0 ? input.MaxResultCount : source.Count;

    if (skipCount >= source.Count)
    {
      return new List<RevenueCollectionsLineDto>();
    }

    return source.Skip(skipCount).Take(takeCount).ToList();
  }

  private void WriteLinesToExcel(List<RevenueCollectionsLineDto> lines, string filePath)
  {
    using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
    using (XSSFWorkbook workbook = new XSSFWorkbook())
    {
      NPOI.SS.UserModel.ISheet sheet = workbook.CreateSheet("Revenue Collections");
      NPOI.SS.UserModel.IRow headerRow = sheet.CreateRow(0);
      // Unlike WriteStatementSheet, the headers here are looked up by fixed keys inside the
      // method.
      headerRow.CreateCell(0).SetCellValue(_localizer["Metric"]);
      headerRow.CreateCell(1).SetCellValue(_localizer["Amount"]);

      for (int i = 0; i < lines.Count; i++)
      {
        NPOI.SS.UserModel.IRow dataRow = sheet.CreateRow(i + 1);
        // Each line's Key is used as a localization key; IStringLocalizer returns the key itself
        // when no entry exists.
        dataRow.CreateCell(0).SetCellValue(_localizer[lines[i].Key]);
        // Amounts are stored as doubles in the sheet, so the decimal is converted and digits
        // beyond double precision are not kept.
        dataRow.CreateCell(1).SetCellValue((double)lines[i].Amount);
      }

      workbook.Write(fileStream, false);
    }
  }
}
