/*
 * Serves the ledger's read-only reports: revenue collections (paged, whole, or as a spreadsheet),
 * balance sheet and profit and loss exports, the profit and loss computation itself, and the trial
 * balance. All three revenue endpoints build the same report through BuildReportAsync and differ
 * only in how they shape it. Profit and loss merges a revenue summary, an expense summary and two
 * journal sums over account subtrees, all under one branch scope. Query endpoints return failures
 * as ResultDto errors, while export endpoints return a stream and so raise UserFriendlyException
 * instead. Both export paths write a temporary xlsx file and reopen it for streaming.
 */
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Args.Journal;
using RenneVel.GeneralLedger.Expense;
using RenneVel.GeneralLedger.Journal;
using RenneVel.GeneralLedger.Localization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FluentResults;
using Melteria.Shared.Common;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;

namespace RenneVel.GeneralLedger.Reporting;

/// <summary>
/// Read-only accounting reports sourced from the journal.
/// Excel export is produced on demand.
/// </summary>
public partial class AccountingReportAppService(
    IJournalManager journalManager,
    IRepository<AccountEntity, Guid> accountRepository,
    IRepository<ExpenseEntity, Guid> expenseRepository,
    IRepository<ExpenseCategoryEntity, Guid> expenseCategoryRepository,
    IStringLocalizer<GeneralLedgerResource> localizer) : GeneralLedgerAppService, IAccountingReportAppService
{
    private const string RefundNotePrefix = "Refund";

    /// <summary>
    /// Supplies the branch- and date-filtered journal queries that SumRootSubtreeAsync totals.
    /// </summary>
    private readonly IJournalManager _journalManager = journalManager;
    /// <summary>
    /// Used to find a root account and walk its subtree of descendant accounts.
    /// </summary>
    private readonly IRepository<AccountEntity, Guid> _accountRepository = accountRepository;
    private readonly IRepository<ExpenseEntity, Guid> _expenseRepository = expenseRepository;
    private readonly IRepository<ExpenseCategoryEntity, Guid> _expenseCategoryRepository = expenseCategoryRepository;
    private readonly IStringLocalizer<GeneralLedgerResource> _localizer = localizer;

    /// <summary>
    /// Builds the full report and pages the lines in memory, so TotalCount is the count before
    /// paging; with 45 lines and a page size of 20, each page reports TotalCount 45.
    /// </summary>
    [Authorize("GeneralLedger.Reports.Revenue")]
    public async Task<ResultDto<PagedResultDto<RevenueCollectionsLineDto>>> GetRevenueCollectionsAsync(GetRevenueCollectionsInput input)
    {
        Result<RevenueCollectionsReportDto> reportResult = await BuildReportAsync(input);
        if (reportResult.IsFailed)
        {
            // Forwards the build errors unchanged, re-typed to the paged result.
            return Result.Fail<PagedResultDto<RevenueCollectionsLineDto>>(reportResult.Errors).ToResultDto();
        }

        List<RevenueCollectionsLineDto> lines = AccountingReportMapper.ToLines(reportResult.Value.Summary);
        List<RevenueCollectionsLineDto> paged = ApplyPaging(lines, input);

        PagedResultDto<RevenueCollectionsLineDto> pagedResult = new()
        {
            Items = paged,
            TotalCount = lines.Count
        };

        return Result.Ok(pagedResult).ToResultDto();
    }

    /// <summary>
    /// Returns the whole report, including its summary, without paging.
    /// </summary>
    [Authorize("GeneralLedger.Reports.Revenue")]
    public async Task<ResultDto<RevenueCollectionsReportDto>> GetRevenueCollectionsReportAsync(GetRevenueCollectionsInput input)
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
            // Only the first error's message reaches the user; the method returns a stream, so it
            // cannot carry a ResultDto failure.
            throw new UserFriendlyException(reportResult.Errors[0].Message);
        }

        List<RevenueCollectionsLineDto> lines = AccountingReportMapper.ToLines(reportResult.Value.Summary);
        // A GUID in the temporary path keeps concurrent exports from writing to the same file.
        string fileName = Path.GetTempPath() + Guid.NewGuid().ToString() + ".xlsx";
        WriteLinesToExcel(lines, fileName);

        FileStream stream = new(fileName, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
        // Passes no content type or length; the final true asks RemoteStreamContent to dispose the
        // file stream along with it, which deletes the temporary file.
        return new RemoteStreamContent(
            stream,
            $"RevenueCollections_{DateTime.UtcNow:yyyyMMdd_HHmmss}.xlsx",
            null,
            null,
            true);
    }

    [Authorize("GeneralLedger.Reports.BalanceSheet")]
    public async Task<IRemoteStreamContent> ExportBalanceSheetAsync(GetBalanceSheetInput input)
    {
        ResultDto<BalanceSheetDto> result = await GetBalanceSheetAsync(input);
        // Checks for a null value as well as failure, and falls back to the localized "Error" text
        // when no error message is present.
        if (!result.IsSuccess || result.Value == null)
        {
            throw new UserFriendlyException(result.Errors?.FirstOrDefault()?.Message ?? _localizer["Error"]);
        }

        BalanceSheetDto bs = result.Value;
        // Rows with a null amount are section headings; WriteStatementSheet leaves their amount
        // cell empty.
        List<(string Label, decimal? Amount)> rows = new()
        {
            ( _localizer["BalanceSheetTitle"], null ),
            ( _localizer["BsCurrentAssets"], null ),
        };
        // Assets are split on IsNonCurrent, current ones first, and each group is followed by its
        // subtotal; liabilities below use the same layout.
        rows.AddRange(bs.Assets.Where(a => !a.IsNonCurrent).Select(a => (a.EnglishName, (decimal?)a.Amount)));
        rows.Add((_localizer["BsTotalCurrentAssets"], bs.TotalCurrentAssets));
        rows.Add((_localizer["BsNonCurrentAssets"], null));
        rows.AddRange(bs.Assets.Where(a => a.IsNonCurrent).Select(a => (a.EnglishName, (decimal?)a.Amount)));
        rows.Add((_localizer["BsTotalNonCurrentAssets"], bs.TotalNonCurrentAssets));
        rows.Add((_localizer["BsTotalAssets"], bs.TotalAssets));
        rows.Add((_localizer["BsCurrentLiabilities"], null));
        rows.AddRange(bs.Liabilities.Where(l => !l.IsNonCurrent).Select(l => (l.EnglishName, (decimal?)l.Amount)));
        rows.Add((_localizer["BsTotalCurrentLiabilities"], bs.TotalCurrentLiabilities));
        rows.Add((_localizer["BsNonCurrentLiabilities"], null));
        rows.AddRange(bs.Liabilities.Where(l => l.IsNonCurrent).Select(l => (l.EnglishName, (decimal?)l.Amount)));
        rows.Add((_localizer["BsTotalNonCurrentLiabilities"], bs.TotalNonCurrentLiabilities));
        rows.Add((_localizer["BsTotalLiabilities"], bs.TotalLiabilities));
        rows.Add((_localizer["BsEquity"], null));
        // Equity is listed as a single group, with no current or non-current split.
        rows.AddRange(bs.Equity.Select(e => (e.EnglishName, (decimal?)e.Amount)));
        rows.Add((_localizer["BsTotalEquity"], bs.TotalEquity));
        rows.Add((_localizer["BsTotalLiabilitiesAndEquity"], bs.TotalLiabilitiesAndEquity));

        return WriteStatementSheet("Balance Sheet", _localizer["BsLineLabel"], _localizer["Amount"], rows, "BalanceSheet");
    }

    [Authorize("GeneralLedger.Reports.ProfitAndLoss")]
    public async Task<IRemoteStreamContent> ExportProfitAndLossAsync(GetProfitAndLossInput input)
    {
        ResultDto<ProfitAndLossDto> result = await GetProfitAndLossAsync(input);
        if (!result.IsSuccess || result.Value == null)
        {
            throw new UserFriendlyException(result.Errors?.FirstOrDefault()?.Message ?? _localizer["Error"]);
        }

        ProfitAndLossDto pl = result.Value;
        // Rows follow the order in which GetProfitAndLossAsync derives the figures, ending with a
        // heading for the category breakdown.
        List<(string Label, decimal? Amount)> rows = new()
        {
            ( _localizer["ProfitAndLossTitle"], null ),
            ( _localizer["PlGrossRevenue"], pl.GrossRevenue ),
            ( _localizer["PlRefunds"], pl.Refunds ),
            ( _localizer["PlDiscount"], pl.Discount ),
            ( _localizer["PlContractualAdjustment"], pl.ContractualAdjustment ),
            ( _localizer["PlNetRevenue"], pl.NetRevenue ),
            ( _localizer["PlCogs"], pl.Cogs ),
            ( _localizer["PlGrossProfit"], pl.GrossProfit ),
            ( _localizer["PlOperatingExpenses"], pl.OperatingExpenses ),
            ( _localizer["PlOperatingProfit"], pl.OperatingProfit ),
            ( _localizer["PlOtherGainsLosses"], pl.OtherGainsLosses ),
            ( _localizer["PlNetProfit"], pl.NetProfit ),
            ( _localizer["PlExpenseByCategory"], null ),
        };
        rows.AddRange(pl.ExpenseByCategory.Select(c => (c.CategoryName, (decimal?)c.Amount)));

        return WriteStatementSheet("Profit and Loss", _localizer["PlLineLabel"], _localizer["Amount"], rows, "ProfitAndLoss");
    }

    /// <summary>
    /// Writes a two-column sheet with the headers in row 0 and each tuple at row i + 1, then
    /// returns the file reopened for reading, deleted when that stream closes.
    /// </summary>
    private static IRemoteStreamContent WriteStatementSheet(
        string sheetName,
        string keyHeader,
        string valueHeader,
        List<(string Label, decimal? Amount)> rows,
        string fileBaseName)
    {
        string fileName = Path.GetTempPath() + Guid.NewGuid().ToString() + ".xlsx";
        // The write stream must be closed before the file is reopened at the end of the method,
        // and the using block closes it.
        using (FileStream fileStream = new(fileName, FileMode.Create))
        {
            using NPOI.XSSF.UserModel.XSSFWorkbook workbook = new();
            NPOI.SS.UserModel.ISheet sheet = workbook.CreateSheet(sheetName);
            NPOI.SS.UserModel.IRow header = sheet.CreateRow(0);
            header.CreateCell(0).SetCellValue(keyHeader);
            header.CreateCell(1).SetCellValue(valueHeader);

            for (int i = 0; i < rows.Count; i++)
            {
                NPOI.SS.UserModel.IRow row = sheet.CreateRow(i + 1);
                row.CreateCell(0).SetCellValue(rows[i].Label);
                // Heading rows get no amount cell at all, not a zero.
                if (rows[i].Amount.HasValue)
                {
                    // NPOI numeric cells hold double values, so the decimal is converted.
                    row.CreateCell(1).SetCellValue((double)rows[i].Amount!.Value);
                }
            }

            // The false argument does not ask the workbook to leave the stream open.
            workbook.Write(fileStream, false);
        }

        FileStream readStream = new(fileName, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
        return new RemoteStreamContent(
            readStream,
            $"{fileBaseName}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.xlsx",
            null,
            null,
            true);
    }

    [Authorize("GeneralLedger.Reports.ProfitAndLoss")]
    public async Task<ResultDto<ProfitAndLossDto>> GetProfitAndLossAsync(GetProfitAndLossInput input)
    {
        // One scope is shared by all four sources, so every figure covers the same branches.
        BranchScope branchScope = BranchScope.From(input.BranchIds, input.IncludeUnassignedBranch);

        // ---------------- Revenue section ----------------
        Result<RevenueCollectionsSummaryDto> revenueResult = await BuildRevenueSummaryAsync(input.DateFrom, input.DateTo, branchScope);
        if (revenueResult.IsFailed)
        {
            return Result.Fail<ProfitAndLossDto>(revenueResult.Errors).ToResultDto();
        }

        // ---------------- Expense section ----------------
        Result<(decimal Total, List<ExpenseCategoryBreakdownLineDto> Breakdown)> expenseResult =
            await BuildExpenseSummaryAsync(input.DateFrom, input.DateTo, branchScope);
        if (expenseResult.IsFailed)
        {
            return Result.Fail<ProfitAndLossDto>(expenseResult.Errors).ToResultDto();
        }

        // COGS: Dr − Cr over the Cogs root subtree.
        var (cogsDebit, cogsCredit) = await SumRootSubtreeAsync("Cogs", input.DateFrom, input.DateTo, branchScope);
        // COGS is debit-normal. Debits of 1200 and credits of 200 give 1000.
        decimal cogs = Math.Round(cogsDebit - cogsCredit, 5);

        // OtherGainsLosses: Cr − Dr over the AssetDisposalGainLoss root subtree.
        var (disposalDebit, disposalCredit) = await SumRootSubtreeAsync(
            "AssetDisposalGainLoss", input.DateFrom, input.DateTo, branchScope);
        // Gains are credit-normal. A credit of 300 against a debit of 500 gives -200, a net loss.
        decimal otherGainsLosses = Math.Round(disposalCredit - disposalDebit, 5);

        decimal netRevenue = revenueResult.Value.NetRevenue;
        decimal totalExpenses = expenseResult.Value.Total;

        decimal grossProfit = Math.Round(netRevenue - cogs, 5);
        // COGS is taken out of the expense total here because gross profit already subtracts it.
        // With net revenue 10000, COGS 3000 and total expenses 5000, gross profit is 7000,
        // operating expenses 2000 and operating profit 5000; other gains of -200 then give a net
        // profit of 4800.
        decimal operatingExpenses = Math.Round(totalExpenses - cogs, 5);
        decimal operatingProfit = Math.Round(grossProfit - operatingExpenses, 5);
        decimal netProfit = Math.Round(operatingProfit + otherGainsLosses, 5);

        // TotalExpenses keeps the unadjusted expense total next to the COGS-reduced
        // OperatingExpenses.
        ProfitAndLossDto dto = new()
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
            ExpenseByCategory = expenseResult.Value.Breakdown
        };

        return Result.Ok(dto).ToResultDto();
    }

    /// <summary>
    /// Returns debit and credit totals of journal lines posted to the named root account or any
    /// account below it, within the date range and branch scope.
    /// </summary>
    private async Task<(decimal Debit, decimal Credit)> SumRootSubtreeAsync(
        string identifier,
        DateTime dateFrom,
        DateTime dateTo,
        BranchScope branchScope)
    {
        Guid? rootId = await GetRootAccountIdAsync(identifier);
        if (rootId is null)
        {
            // A missing root yields zeros, so profit and loss still produces a report with that
            // line at 0.
            return (0m, 0m);
        }

        List<Guid> subtreeIds = await AccountTreeBuilder.GetSubtreeAccountIdsAsync(
            _accountRepository, rootId.Value, true);

        // Both ends are cut to whole days; the upper bound becomes the tick before the next
        // midnight, so a dateTo at 15:30 covers its whole day through 23:59:59.9999999.
        DateTime dateFromUtc = dateFrom.Date;
        DateTime dateToExclusive = dateTo.Date.AddDays(1);

        // AsNoTracking fits a read-only sum, and the Contains filter keeps only lines on subtree
        // accounts.
        IQueryable<JournalEntity> journalQuery = (await _journalManager.CreateFilteredQuery(
            new JournalCreateFilteredQueryArgs
            {
                RequestDateFrom = dateFromUtc,
                RequestDateTo = dateToExclusive.AddTicks(-1),
                BranchIds = branchScope.BranchIds,
                IncludeUnassignedBranch = branchScope.IncludeUnassigned
            })).Value.AsNoTracking().Where(j => subtreeIds.Contains(j.AccountId));

        // The sums are nullable and come back null when no journal line matches, which becomes 0.
        // Debit and credit are summed in two separate queries.
        decimal debit = (await journalQuery.SumAsync(j => (decimal?)j.Debit)).GetValueOrDefault();
        decimal credit = (await journalQuery.SumAsync(j => (decimal?)j.Credit)).GetValueOrDefault();
        return (debit, credit);
    }

    /// <summary>
    /// Delegates to GetTrialBalanceCoreAsync with its flag set to true.
    /// </summary>
    [Authorize("GeneralLedger.Reports.TrialBalance")]
    public Task<ResultDto<TrialBalanceDto>> GetTrialBalanceAsync(GetTrialBalanceInput input)
        => GetTrialBalanceCoreAsync(input, true);
}
