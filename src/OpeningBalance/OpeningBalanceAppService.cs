/*
 * Checks and posts a one-time opening balance as two journal documents, and reads opening-balance
 * lines from an Excel workbook. PostAsync validates the request, refuses to run if any journal
 * reference starts with OPENING_, resolves the three equity roots, then resolves and checks each
 * line while summing its debits and credits. The net debit becomes a credit plug on Opening
 * Balance Equity in the first document. The second document debits Opening Balance Equity and
 * credits Capital and Retained Earnings. ParseFileAsync turns the first sheet into the same line
 * type, whose account codes PostAsync later resolves through ResolveAccountAsync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Journal;
using RenneVel.GeneralLedger.Localization;
using FluentResults;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;

namespace RenneVel.GeneralLedger.OpeningBalance;

/// <summary>
/// Posts the immutable opening / cut-over balance against Opening Balance Equity, split into
/// Capital and Retained Earnings, through the shared journal pipeline under an "OPENING_<ref>"
/// reference guard for idempotency. Accounts are resolved by id or by code.
/// </summary>
[Authorize("GeneralLedger.OpeningBalances.Post")]
public class OpeningBalanceAppService : GeneralLedgerAppService, IOpeningBalanceAppService
{
    // Cut-over reference prefix (run-once idempotency: a second run sees existing rows).
    private const string ReferencePrefix = "OPENING_";

    /// <summary>
    /// Largest gap allowed between Capital plus Retained Earnings and the plug: one cent.
    /// </summary>
    private const decimal Epsilon = 0.01m;

    private readonly AccountManager _accountManager;
    private readonly IRepository<AccountEntity, Guid> _accountRepository;
    private readonly IRepository<JournalEntity, Guid> _journalRepository;
    private readonly IStringLocalizer<GeneralLedgerResource> _localizer;

    public OpeningBalanceAppService(
        AccountManager accountManager,
        IRepository<AccountEntity, Guid> accountRepository,
        IRepository<JournalEntity, Guid> journalRepository,
        IStringLocalizer<GeneralLedgerResource> localizer)
    {
        _accountManager = accountManager;
        _accountRepository = accountRepository;
        _journalRepository = journalRepository;
        _localizer = localizer;
    }

    /// <summary>
    /// Every check and lookup runs before the first CreateAsync call, so a rejected request writes
    /// nothing; only a failing second document can leave the first one posted.
    /// </summary>
    public async Task<ResultDto<OpeningBalancePostedDto>> PostAsync(PostOpeningBalanceDto input)
    {
        if (input.Lines == null || input.Lines.Count == 0)
            return Fail(_localizer["OpeningBalanceNoLines"]);

        if (input.CapitalAmount < 0 || input.RetainedEarningsAmount < 0)
            return Fail(_localizer["OpeningBalanceEquitySplitNegative"]);

        // Idempotency: the cut-over is a single immutable event.
        var alreadyPosted = await (await _journalRepository.GetQueryableAsync())
            .AnyAsync(j => j.ReferenceId != null && j.ReferenceId.StartsWith(ReferencePrefix));
        // The match is on the prefix alone, so a second call is refused even with a different
        // ReferenceId.
        if (alreadyPosted)
            return Fail(_localizer["OpeningBalanceAlreadyPosted"]);

        // -- Resolve the three managed equity roots FIRST (by well-known identifier) -------------
        // so a balance line targeting one of them can be rejected BEFORE any leg is built,
        // and so the plug/split legs below have their target ids.
        var obeRoot = await _accountManager.GetParentAccountByIdentifierAsync("OpeningBalanceEquity");
        if (obeRoot.IsFailed)
            return Fail(_localizer["OpeningBalanceEquityRootNotFound"]);

        var capitalRoot = await _accountManager.GetParentAccountByIdentifierAsync("CapitalAccount");
        if (capitalRoot.IsFailed)
            return Fail(_localizer["CapitalAccountRootNotFound"]);

        var retainedRoot = await _accountManager.GetParentAccountByIdentifierAsync("RetainedEarnings");
        if (retainedRoot.IsFailed)
            return Fail(_localizer["RetainedEarningsRootNotFound"]);

        // A balance line may not target a managed equity root (the plug legs own them): the
        // Opening Balance Equity root, the Capital root or the Retained Earnings root, by resolved id.
        var managedEquityIds = new HashSet<Guid>
        {
            obeRoot.Value.Id,
            capitalRoot.Value.Id,
            retainedRoot.Value.Id
        };
        // Keeps each line's original nullable Debit and Credit for the journal rows, while the
        // totals below use the zero-defaulted values.
        var resolved = new List<(Guid AccountId, decimal? Debit, decimal? Credit, string Notes)>();
        decimal totalDebit = 0;
        decimal totalCredit = 0;

        foreach (var line in input.Lines)
        {
            var debit = line.Debit ?? 0;
            var credit = line.Credit ?? 0;
            if (debit < 0 || credit < 0)
                return Fail(_localizer["OpeningBalanceLineNegative"]);
            // For example, debit 50 with credit null gives true == false, which passes; debit 50
            // with credit 20 gives true == true, which is rejected.
            if (debit > 0 == credit > 0) // must be exactly one positive side (both/neither -> 0)
                return Fail(_localizer["OpeningBalanceLineNotOneSided"]);

            // Fails on the first line whose account cannot be resolved, returning only the first
            // error message.
            var accountResult = await ResolveAccountAsync(line);
            if (accountResult.IsFailed)
                return Fail(accountResult.Errors.First().Message);
            var accountId = accountResult.Value;

            if (managedEquityIds.Contains(accountId))
                return Fail(_localizer["OpeningBalanceCannotPostToEquityRoot"]);

            resolved.Add((accountId, line.Debit, line.Credit, line.Notes));
            totalDebit += debit;
            totalCredit += credit;
        }

        // -- The plug: forces the import doc balanced by construction ----------------------------
        var plug = totalDebit - totalCredit;
        // The plug is posted as a credit to Opening Balance Equity, so the lines must net to a
        // debit; equal totals or larger credits are refused.
        if (plug <= 0)
            return Fail(_localizer["OpeningBalanceNetNotPositive"]);

        // Example: debits 1,000, credits 400 give a plug of 600; capital 500 plus retained 100.005
        // is within one cent and passes; Opening Balance Equity keeps the 0.005 between them.
        if (Math.Abs((input.CapitalAmount + input.RetainedEarningsAmount) - plug) > Epsilon)
            return Fail(_localizer["OpeningBalanceEquitySplitMismatch"]);

        // SpecifyKind only relabels the value as UTC; the clock time is not converted.
        var requestDate = DateTime.SpecifyKind(input.CutoverDate, DateTimeKind.Utc);
        // A supplied reference " MIGRATION " becomes "OPENING_MIGRATION"; a blank one becomes the
        // prefix plus a 32-digit hex Guid with no dashes.
        var referenceId = ReferencePrefix + (string.IsNullOrWhiteSpace(input.ReferenceId)
            ? Guid.NewGuid().ToString("N")
            : input.ReferenceId.Trim());
        var notes = input.Notes ?? _localizer["OpeningBalanceJournalNotes"];

        // Fetched through ABP's lazy service provider rather than injected in the constructor.
        var journalAppService = LazyServiceProvider.LazyGetRequiredService<JournalAppService>();

        // Step 1 — import: balance lines + the OBE plug leg. Balanced by construction.
        List<CreateJournalDto> importDoc = resolved.Select(r => new CreateJournalDto
        {
            AccountId = r.AccountId,
            RequestDate = requestDate,
            Debit = r.Debit,
            Credit = r.Credit,
            Notes = string.IsNullOrWhiteSpace(r.Notes) ? notes : r.Notes,
            ReferenceId = referenceId,
            ExchangeRate = 0,
            TransactionType = TransactionTypeEnum.Debit,
            EntryType = EntryTypeEnum.Both,
            Status = JournalStatusEnum.Approved
        }).ToList();
        // With debits 1,000 and credits 400, Opening Balance Equity is credited 600, so both sides
        // of the document total 1,000.
        importDoc.Add(NewLeg(obeRoot.Value.Id, debit: null, credit: plug, requestDate, notes, referenceId));

        var importResult = await journalAppService.CreateAsync(importDoc);
        if (importResult.IsFailed)
            return Fail(importResult.Errors); // no split doc follows a failed import doc

        // Step 2 — split-aware OBE plug -> Capital + Retained. Capital first, then Retained.
        // OBE is debited by the split itself, so this document balances too.
        var splitDoc = new List<CreateJournalDto>
        {
            NewLeg(obeRoot.Value.Id, debit: input.CapitalAmount + input.RetainedEarningsAmount, credit: null, requestDate, notes, referenceId)
        };
        // Zero amounts get no leg, so a split wholly into Capital posts only two rows.
        if (input.CapitalAmount > 0)
            splitDoc.Add(NewLeg(capitalRoot.Value.Id, debit: null, credit: input.CapitalAmount, requestDate, notes, referenceId));
        if (input.RetainedEarningsAmount > 0)
            splitDoc.Add(NewLeg(retainedRoot.Value.Id, debit: null, credit: input.RetainedEarningsAmount, requestDate, notes, referenceId));

        var splitResult = await journalAppService.CreateAsync(splitDoc);
        if (splitResult.IsFailed)
            return Fail(splitResult.Errors);

        // The totals and plug come from the validated lines, not from the posted journals.
        return Result.Ok(new OpeningBalancePostedDto
        {
            ReferenceId = referenceId,
            CutoverDate = requestDate,
            TotalDebits = totalDebit,
            TotalCredits = totalCredit,
            OpeningBalanceEquityPlug = plug,
            CapitalAmount = input.CapitalAmount,
            RetainedEarningsAmount = input.RetainedEarningsAmount,
            LineCount = resolved.Count
        }).ToResultDto();
    }

    /// <summary>
    /// Returns an empty list when the sheet has only a header or only blank rows; the lines are not
    /// checked for one-sidedness or account existence here.
    /// </summary>
    public async Task<ResultDto<List<OpeningBalanceLineDto>>> ParseFileAsync(IRemoteStreamContent? file)
    {
        if (file is null)
        {
            return Result.Fail<List<OpeningBalanceLineDto>>(_localizer["OpeningBalanceNoFile"]).ToResultDto();
        }

        var lines = new List<OpeningBalanceLineDto>();

        await using var stream = file.GetStream();
        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms);
        // CopyToAsync leaves the position at the end, so it is reset before the workbook reads the
        // buffer.
        ms.Position = 0;

        var workbook = new XSSFWorkbook(ms);
        var sheet = workbook.GetSheetAt(0);

        if (sheet is null)
            return Result
                .Fail<List<OpeningBalanceLineDto>>(_localizer["OpeningBalanceEmptyFile"])
                .ToResultDto();

        // Columns: A=account code, B=debit, C=credit, D=notes; the first row is the header.
        for (var r = 1; r <= sheet.LastRowNum; r++)
        {
            var row = sheet.GetRow(r);
            // Rows never written in the sheet come back null and are skipped.
            if (row is null) continue;

            var code = GetStringCell(row.GetCell(0));
            var debit = GetDecimalCell(row.GetCell(1));
            var credit = GetDecimalCell(row.GetCell(2));
            var notes = GetStringCell(row.GetCell(3));

            // A row with no code and no non-zero amount is dropped even if it has notes.
            if (string.IsNullOrWhiteSpace(code) && (debit ?? 0) == 0 && (credit ?? 0) == 0) continue;

            // Zero amounts become null so a row such as debit 0, credit 250 reads as one-sided; a
            // row with amounts but no code keeps a null code and later fails account resolution.
            lines.Add(new OpeningBalanceLineDto
            {
                AccountCode = code!,
                Debit = debit == 0 ? null : debit,
                Credit = credit == 0 ? null : credit,
                Notes = string.IsNullOrWhiteSpace(notes) ? null : notes,
            });
        }

        return Result.Ok(lines).ToResultDto();
    }


    /// <summary>
    /// Formula cells are judged by their cached result type; numbers are written with the invariant
    /// culture, so 1010.0 gives "1010"; a null cell falls to the default arm and yields null.
    /// </summary>
    private static string? GetStringCell(ICell? cell) => (cell?.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell?.CellType) switch
    {
        CellType.String => cell!.StringCellValue?.Trim(),
        CellType.Numeric => cell!.NumericCellValue
            .ToString(CultureInfo.InvariantCulture),
        _ => cell?.ToString()?.Trim()
    };

    /// <summary>
    /// A string cell such as "1,234.50" parses to 1234.50; because NumberStyles.Any allows
    /// parentheses, "(100)" parses to -100, which PostAsync then rejects as negative; text that
    /// will not parse gives null.
    /// </summary>
    private static decimal? GetDecimalCell(ICell? cell)
    {
        if (cell is null) return null;

        // A formula cell is read through its cached result, the value saved with the file.
        if ((cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType) == CellType.Numeric)
            return (decimal)cell.NumericCellValue;

        var raw = GetStringCell(cell);
        return decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>
    /// An account id other than Guid.Empty takes precedence, and the code is then ignored.
    /// </summary>
    private async Task<Result<Guid>> ResolveAccountAsync(OpeningBalanceLineDto line)
    {
        if (line.AccountId.HasValue && line.AccountId.Value != Guid.Empty)
        {
            var byId = await _accountManager.GetAsync(line.AccountId.Value);
            return byId.IsFailed
                ? Result.Fail<Guid>(_localizer["OpeningBalanceAccountNotFound", line.AccountId.Value])
                : Result.Ok(byId.Value.Id);
        }

        if (!string.IsNullOrWhiteSpace(line.AccountCode))
        {
            var code = line.AccountCode.Trim();
            // Exact match on the trimmed code; every match is loaded so duplicates can be
            // detected.
            var matches = await (await _accountRepository.GetQueryableAsync())
                .Where(a => a.Code == code)
                .Select(a => a.Id)
                .ToListAsync();

            if (matches.Count == 0)
                return Result.Fail<Guid>(_localizer["OpeningBalanceAccountCodeNotFound", code]);
            // Several accounts sharing a code are refused rather than picking one.
            if (matches.Count > 1)
                return Result.Fail<Guid>(_localizer["OpeningBalanceAccountCodeAmbiguous", code]);
            return Result.Ok(matches[0]);
        }

        return Result.Fail<Guid>(_localizer["OpeningBalanceLineAccountRequired"]);
    }

    /// <summary>
    /// Builds a plug or split row with the same fixed exchange rate, type, entry type and approved
    /// status as the imported lines.
    /// </summary>
    private static CreateJournalDto NewLeg(Guid accountId, decimal? debit, decimal? credit, DateTime requestDate, string notes, string referenceId)
    {
        return new CreateJournalDto
        {
            AccountId = accountId,
            RequestDate = requestDate,
            Debit = debit,
            Credit = credit,
            Notes = notes,
            ReferenceId = referenceId,
            ExchangeRate = 0,
            TransactionType = TransactionTypeEnum.Debit,
            EntryType = EntryTypeEnum.Both,
            Status = JournalStatusEnum.Approved
        };
    }

    /// <summary>
    /// Wraps a single message as a failed result of the posting response type.
    /// </summary>
    private static ResultDto<OpeningBalancePostedDto> Fail(string message) =>
        Result.Fail<OpeningBalancePostedDto>(message).ToResultDto();

    /// <summary>
    /// Passes the journal service's errors through unchanged.
    /// </summary>
    private static ResultDto<OpeningBalancePostedDto> Fail(IEnumerable<IError> errors) =>
        Result.Fail<OpeningBalancePostedDto>(errors).ToResultDto();
}
