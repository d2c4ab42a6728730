/*
 * Runs the opening-balance batch lifecycle for the ledger: creating cutover-zero and
 * patient-reconciliation batches, approving them, posting, reversing and discarding them. Creation
 * reads live patient-subtree balances through the helpers in the other part of the class, builds
 * the batch lines, stores a snapshot of the totals, and inserts the batch straight away. Post,
 * reverse and discard run in a transactional unit of work. Each takes a lock keyed by tenant and
 * batch kind before it looks for a ledger record under the batch's deterministic reference, and
 * only then writes. Failures built through Fail carry their resource key as the "code" metadata of
 * the error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using RenneVel.GeneralLedger.Account;
using RenneVel.GeneralLedger.Journal;
using RenneVel.GeneralLedger.Localization;
using RenneVel.GeneralLedger.Posting;
using FluentResults;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;
using FR = FluentResults.Result;

namespace RenneVel.GeneralLedger.OpeningBalance;

/// <summary>
/// Application service للـ Opening Balance (تشغيل ميزان القيود مرّة واحدة لكل قاعدة).
/// تنسيق فقط:
///  • حساب الحاصل مع تقريب 0.01 — الفرق الكبير يمنع الترحيل.
///  • الترحيل عقد Engine خالص: أسطر الدفعة + سطور حساب التصفية لكل فرع (قيد واحد).
///  • الإلغاء = عملية "إلغاء" تعكس السطور الأصلية.
/// ترتيب العمليات في [UnitOfWork] دائماً: القفل ← كشف القيد الموجود ← كتابة البيانات.
/// </summary>
[Authorize("GeneralLedger.OpeningBalances.Batches")]
public partial class OpeningBalanceBatchAppService : GeneralLedgerAppService, IOpeningBalanceBatchAppService
{
    /// <summary>
    /// Issue codes stored on a line's Issue field. ToDetailAsync appends each code to the key
    /// prefix OpeningBalanceBatch:Issue: to get a localized message, so a stored code and its
    /// resource key have to stay in step.
    /// </summary>
    private const string IssueUnknownCode = "UnknownCode";
    private const string IssueAmbiguousCode = "AmbiguousCode";
    private const string IssueHeading = "Heading";
    private const string IssueBothSides = "BothSides";
    private const string IssueClearingAccount = "ClearingAccount";
    private const string IssueDuplicate = "Duplicate";
    private const string IssuePartyMismatch = "PartyMismatch";
    private const string IssueAccountNotFound = "AccountNotFound";
    private const string IssueIncompleteParty = "IncompleteParty";

    /// <summary>
    /// PostingRecordRepository is how the service detects ledger entries by reference.
    /// JournalRepository supplies the balances and the journal rows used to match a record.
    /// </summary>
    private readonly IRepository<OpeningBalanceBatchEntity, Guid> BatchRepository;
    private readonly IRepository<AccountEntity, Guid> AccountRepository;
    private readonly IRepository<JournalEntity, Guid> JournalRepository;
    private readonly IRepository<PostingRecordEntity, Guid> PostingRecordRepository;
    private readonly IPostingService PostingService;
    /// <summary>
    /// Serializes post, reverse and discard per tenant and batch kind through the key built by
    /// KindLockKey.
    /// </summary>
    private readonly IAccountPostingLock PostingLock;
    private readonly IStringLocalizer<GeneralLedgerResource> Localizer;

    public OpeningBalanceBatchAppService(
        IRepository<OpeningBalanceBatchEntity, Guid> batchRepository,
        IRepository<AccountEntity, Guid> accountRepository,
        IRepository<JournalEntity, Guid> journalRepository,
        IRepository<PostingRecordEntity, Guid> postingRecordRepository,
        IPostingService postingService,
        IAccountPostingLock postingLock,
        IStringLocalizer<GeneralLedgerResource> localizer)
    {
        BatchRepository = batchRepository;
        AccountRepository = accountRepository;
        JournalRepository = journalRepository;
        PostingRecordRepository = postingRecordRepository;
        PostingService = postingService;
        PostingLock = postingLock;
        Localizer = localizer;
    }

    /// <summary>
    /// تفاصيل الدفعة مع سطورها وأسباب منع الترحيل ورصيد حساب التصفية.
    /// </summary>
    public virtual async Task<ResultDto<OpeningBalanceBatchDetailDto>> GetAsync(Guid id)
    {
        // FindAsync loads the batch with its Lines, which ToDetailAsync needs for totals, issues
        // and the line list.
        var batch = await FindAsync(id);
        return batch is null
            ? Fail<OpeningBalanceBatchDetailDto>("OpeningBalanceBatch:NotFound")
            : FR.Ok(await ToDetailAsync(batch)).ToResultDto();
    }

    /// <summary>
    /// قائمة الدفعات مع عدد السطور والسطور ذات المشاكل، الأحدث أولاً.
    /// </summary>
    public virtual async Task<ResultDto<PagedResultDto<OpeningBalanceBatchDto>>> GetListAsync(OpeningBalanceBatchGetListDto input)
    {
        // The filters are applied before counting, so totalCount reflects Kind and Status but not
        // paging.
        var query = (await BatchRepository.GetQueryableAsync())
            .WhereIf(input.Kind.HasValue, x => x.Kind == input.Kind)
            .WhereIf(input.Status.HasValue, x => x.Status == input.Status);

        var totalCount = await AsyncExecuter.CountAsync(query);

        // The projection counts lines and flagged lines inside the query, so line entities are
        // never loaded. Rows are ordered newest first by CreationTime.
        var rows = await AsyncExecuter.ToListAsync(query
            .OrderByDescending(x => x.CreationTime)
            .Skip(input.SkipCount)
            .Take(input.MaxResultCount)
            .Select(x => new
            {
                Batch = x,
                LineCount = x.Lines.Count,
                IssueCount = x.Lines.Count(l => l.Issue != null)
            }));

        // One account lookup covers every rounding and reconciliation account on the page.
        // AccountCodesAsync drops null ids and duplicates.
        var codes = await AccountCodesAsync(rows.SelectMany(x => new[] { x.Batch.RoundingAccountId, x.Batch.ReconciliationAccountId }));
        var items = rows.Select(x => ToDto(x.Batch, codes, x.LineCount, x.IssueCount)).ToList();

        return FR.Ok(new PagedResultDto<OpeningBalanceBatchDto>(totalCount, items)).ToResultDto();
    }

    /// <summary>
    /// الحسابات القابلة للاختيار كحساب تسوية (قابلة للترحيل وخارج شجرة المرضى).
    /// </summary>
    public virtual async Task<ResultDto<List<OpeningBalanceRoleAccountDto>>> GetRoleAccountsAsync()
    {
        // Candidates are catalog roles other than sub-ledger parents and the cutover clearing
        // role. An account is offered only if it is mapped to one of those identifiers and is
        // postable.
        var identifiers = PickableRoleIdentifiers();
        var accounts = await AsyncExecuter.ToListAsync(
            (await AccountRepository.GetQueryableAsync()).Where(a => identifiers.Contains(a.Identifier) && a.IsPostable));
        var patientParents = await PatientParentsAsync();

        // Accounts inside the patient subtree are removed, because a reconciliation line there
        // would be reversed by zeroing. What remains is sorted by code using ordinal comparison.
        var items = accounts
            .Where(a => !CutoverLedgerQueries.IsInSubtree(a, patientParents))
            .OrderBy(a => a.Code, StringComparer.Ordinal)
            .Select(a => new OpeningBalanceRoleAccountDto
            {
                Identifier = a.Identifier,
                AccountId = a.Id,
                AccountCode = a.Code,
                AccountName = NameOf(a)
            })
            .ToList();

        return FR.Ok(items).ToResultDto();
    }

    /// <summary>
    /// رصيدا شجرة المرضى (المدين والدائن) وصافيهما بتاريخ الجرد.
    /// </summary>
    public virtual async Task<ResultDto<PatientSubtreeTotalsDto>> GetPatientTotalsAsync(DateTime cutoffDate)
    {
        // A default DateTime means the caller did not supply a cutoff.
        if (cutoffDate == default)
        {
            return Fail<PatientSubtreeTotalsDto>("OpeningBalanceBatch:CutoffDateRequired");
        }

        // Net is receivable minus credit. For example, receivable 1,500.00 and credit 400.00 give
        // a Net of 1,100.00.
        var (receivable, credit) = await PatientTotalsAsync(cutoffDate);

        return FR.Ok(new PatientSubtreeTotalsDto
        {
            CutoffDate = cutoffDate.Date,
            Receivable = receivable,
            Credit = credit,
            Net = receivable - credit
        }).ToResultDto();
    }

    /// <summary>
    /// إنشاء دفعة تصفير الافتتاح: تصفّر أرصدة شجرة المرضى حتى تاريخ الجرد بسطر عكسي لكل حساب/فرع/طرف.
    /// </summary>
    [Authorize("GeneralLedger.OpeningBalances.Batches.Create")]
    public virtual async Task<ResultDto<OpeningBalanceBatchDetailDto>> CreateCutoverZeroAsync(CreateCutoverZeroBatchDto input)
    {
        // Both dates are mandatory. A missing input object is reported the same way as missing
        // dates.
        if (input is null || input.CutoffDate == default || input.PostingDate == default)
        {
            return Fail<OpeningBalanceBatchDetailDto>("OpeningBalanceBatch:DatesRequired");
        }

        // التصفير يُرحّل بتاريخ الجرد نفسه
        if (input.PostingDate.Date != input.CutoffDate.Date)
        {
            return Fail<OpeningBalanceBatchDetailDto>("OpeningBalanceBatch:ZeroPostingOnCutoff");
        }

        // The clearing account must be mapped and postable. It is the balancing side of every
        // posted batch, so creating a batch without it would only produce something that cannot be
        // posted.
        var clearing = await ClearingAccountAsync();
        if (clearing is null)
        {
            return Fail<OpeningBalanceBatchDetailDto>("OpeningBalanceBatch:ClearingNotMapped");
        }

        // Blocks creation when another cutover-zero batch is active, when a posted batch of
        // another kind is dated on or before the cutoff, or when a reversed one spans the cutoff.
        var blocker = await ZeroBlockerAsync(input.CutoffDate.Date, exceptId: null);
        if (blocker is not null)
        {
            return Fail<OpeningBalanceBatchDetailDto>(blocker);
        }

        // Net balances per account, branch and party of the patient subtree up to the cutoff, with
        // the clearing account passed along to the query.
        var groups = await ZeroingGroupsAsync(input.CutoffDate.Date, clearing.Id);

        // الصافيات التي تصبح صفراً بعد التقريب لا تُنشأ لها سطور
        var lines = groups
            .Select(g => (Group: g, Net: Piastre(g.Net)))
            .Where(x => x.Net != 0m)
            .ToList();
        // This happens when there are no balances at all, or when every group rounds to zero.
        if (lines.Count == 0)
        {
            return Fail<OpeningBalanceBatchDetailDto>("OpeningBalanceBatch:NothingToZero");
        }

        // The accounts are loaded once to supply each line's code, name and IsPostable flag.
        var accountIds = lines.Select(x => x.Group.AccountId).Distinct().ToList();
        var accounts = await AsyncExecuter.ToListAsync(
            (await AccountRepository.GetQueryableAsync()).Where(a => accountIds.Contains(a.Id)));
        var accountsById = accounts.ToDictionary(a => a.Id);

        var batch = OpeningBalanceBatchEntity.CreateCutoverZero(
            GuidGenerator.Create(), CurrentTenant.Id, input.CutoffDate, input.PostingDate,
            Clip(input.Description, 512), CurrentUser.Id);

        // The localized note is resolved once and shared by every zeroing line.
        var notes = Localizer["OpeningBalanceBatch:ZeroLineNotes"].Value;
        var number = 0;
        // Lines are numbered 1..n in this order: account code (ordinal, with a missing account
        // sorting as an empty code, so first), then branch, then party.
        foreach (var (group, amount) in lines
            .OrderBy(x => accountsById.TryGetValue(x.Group.AccountId, out var a) ? a.Code : string.Empty, StringComparer.Ordinal)
            .ThenBy(x => x.Group.BranchId)
            .ThenBy(x => x.Group.PartyId))
        {
            // A group whose account no longer exists is still added. Its Guid is used as the code,
            // and the line is flagged so that posting stays blocked.
            accountsById.TryGetValue(group.AccountId, out var account);
            // Each line reverses the group's net: a positive net becomes a credit and a negative
            // net a debit. For example, 250.00 gives Credit 250.00 and -80.50 gives Debit 80.50.
            // The issue checks run in priority order: missing account, then a party with only one
            // of type and id set, then a non-postable heading.
            batch.AddLine(GuidGenerator.Create(), new OpeningBalanceBatchLineArgs
            {
                LineNumber = ++number,
                Kind = OpeningBalanceBatchLineKind.Normal,
                AccountCode = Clip(account?.Code ?? group.AccountId.ToString("D"), 128),
                AccountName = account is null ? null : Clip(NameOf(account), 512),
                AccountId = group.AccountId,
                Debit = amount < 0m ? -amount : 0m,
                Credit = amount > 0m ? amount : 0m,
                PartyType = group.PartyType,
                PartyId = group.PartyId,
                BranchId = group.BranchId,
                Notes = notes,
                Issue = account is null
                    ? IssueAccountNotFound
                    : group.PartyType.HasValue != group.PartyId.HasValue
                        ? IssueIncompleteParty
                        : account.IsPostable
                            ? null
                            : IssueHeading
            });
        }

        // Unrounded total minus rounded total, including groups dropped for rounding to zero. For
        // example, nets of 10.004, 5.003 and 0.004 give 15.011 minus 15.00, a residual of 0.011.
        var residual = groups.Sum(g => g.Net) - lines.Sum(x => x.Net); // فقدان التقريب
        var (receivable, credit) = await PatientTotalsAsync(input.CutoffDate.Date);
        // Passes the line debit and credit totals, the rounding residual, the negated Net of the
        // posted lines, and the ledger patient net as of the cutoff.
        batch.SetTotals(
            batch.Lines.Sum(x => x.Debit),
            batch.Lines.Sum(x => x.Credit),
            residual,
            -batch.PostedLines.Sum(x => x.Net),
            receivable - credit);

        // autoSave writes the batch and its lines at once, so the detail returned reflects stored
        // data.
        await BatchRepository.InsertAsync(batch, autoSave: true);
        return FR.Ok(await ToDetailAsync(batch)).ToResultDto();
    }

    /// <summary>
    /// The largest trial-balance upload read, and the most data rows its first sheet may hold.
    /// </summary>
    private const long MaxTrialBalanceBytes = 10 * 1024 * 1024;
    private const int MaxTrialBalanceRows = 10000;

    /// <summary>
    /// Creates a draft trial-balance batch from an uploaded .xlsx workbook. Each row becomes a line,
    /// flagged with the first problem found. Rows of the patient subtree are left out, and their net is
    /// kept as ExcludedPatientNet for the patient reconciliation. The file's own difference goes to a
    /// rounding line on the account of the chosen role.
    /// </summary>
    [Authorize("GeneralLedger.OpeningBalances.Batches.Create")]
    public virtual async Task<ResultDto<OpeningBalanceBatchDetailDto>> CreateTrialBalanceAsync(IRemoteStreamContent? file, CreateTrialBalanceBatchDto input)
    {
        if (input is null || input.CutoffDate == default || input.PostingDate == default)
        {
            return Fail<OpeningBalanceBatchDetailDto>("OpeningBalanceBatch:DatesRequired");
        }

        if (input.PostingDate.Date < input.CutoffDate.Date)
        {
            return Fail<OpeningBalanceBatchDetailDto>("OpeningBalanceBatch:PostingBeforeAsOf");
        }

        if (file is null)
        {
            return Fail<OpeningBalanceBatchDetailDto>("OpeningBalanceNoFile");
        }

        // The rounding role is optional: without it a rounding line has no account and blocks posting.
        AccountEntity rounding = null;
        var role = input.RoundingRoleIdentifier?.Trim();
        if (!string.IsNullOrEmpty(role))
        {
            if (!PickableRoleIdentifiers().Contains(role))
            {
                return Fail<OpeningBalanceBatchDetailDto>("OpeningBalanceBatch:RoleNotAllowed", role);
            }

            rounding = await AccountRepository.FirstOrDefaultAsync(a => a.Identifier == role && a.IsPostable);
            if (rounding is null)
            {
                return Fail<OpeningBalanceBatchDetailDto>("Posting:RoleNotMapped", role);
            }
        }

        var clearing = await ClearingAccountAsync();
        if (clearing is null)
        {
            return Fail<OpeningBalanceBatchDetailDto>("OpeningBalanceBatch:ClearingNotMapped");
        }

        if (await HasActiveAsync(OpeningBalanceBatchKind.TrialBalance))
        {
            return Fail<OpeningBalanceBatchDetailDto>("OpeningBalanceBatch:AnotherActiveBatch");
        }

        // One byte past the cap is read, so a larger file is told apart from one of exactly the cap.
        using var buffer = new MemoryStream();
        await using (var stream = file.GetStream())
        {
            await CopyCappedAsync(stream, buffer, MaxTrialBalanceBytes + 1);
        }
        if (buffer.Length > MaxTrialBalanceBytes)
        {
            return Fail<OpeningBalanceBatchDetailDto>("OpeningBalanceBatch:FileTooLarge");
        }

        buffer.Position = 0;
        var rows = TrialBalanceWorkbookReader.Read(buffer, MaxTrialBalanceRows, out var tooManyRows);
        if (tooManyRows)
        {
            return Fail<OpeningBalanceBatchDetailDto>("OpeningBalanceBatch:TooManyRows", MaxTrialBalanceRows);
        }

        if (rows is null || rows.Count == 0)
        {
            return Fail<OpeningBalanceBatchDetailDto>("OpeningBalanceEmptyFile");
        }

        // Codes are matched exactly; the parents of the matched accounts give the party of a party leaf.
        var codes = rows.Select(r => r.Code).Distinct().ToList();
        var accounts = await AsyncExecuter.ToListAsync(
            (await AccountRepository.GetQueryableAsync()).Where(a => codes.Contains(a.Code)));
        var byCode = accounts.ToLookup(a => a.Code, StringComparer.Ordinal);
        var parentIds = accounts.Where(a => a.ParentId.HasValue).Select(a => a.ParentId.Value).Distinct().ToList();
        var parentIdentifiers = (await AsyncExecuter.ToListAsync(
                (await AccountRepository.GetQueryableAsync()).Where(a => parentIds.Contains(a.Id))))
            .ToDictionary(a => a.Id, a => a.Identifier);
        var patientParents = await PatientParentsAsync();

        var excludedPatientNet = 0m;
        var loaded = new List<(TrialBalanceRow Row, AccountEntity Account, int Matches)>();
        foreach (var row in rows)
        {
            var matches = byCode[row.Code].ToList();
            var account = matches.Count == 1 ? matches[0] : null;
            // تُستبعد سطور شجرة المرضى من التحميل ويُحفظ صافيها للتسوية
            if (row.Issue is null && account is not null && CutoverLedgerQueries.IsInSubtree(account, patientParents))
            {
                excludedPatientNet += row.Debit - row.Credit;
                continue;
            }
            loaded.Add((row, account, matches.Count));
        }

        var batch = OpeningBalanceBatchEntity.CreateTrialBalance(
            GuidGenerator.Create(), CurrentTenant.Id, input.CutoffDate, input.PostingDate,
            Clip(input.Description, 512), Clip(file.FileName, 256), rounding?.Id, excludedPatientNet, CurrentUser.Id);

        var seen = new HashSet<(string, Guid?, JournalPartyType?, Guid?)>();
        var number = 0;
        foreach (var (row, account, matches) in loaded)
        {
            // A party leaf names its own party; a row that names another one is flagged.
            var derived = account is null ? null : DeriveParty(account, parentIdentifiers);
            var partyType = row.PartyType ?? derived?.Type;
            var partyId = row.PartyId ?? derived?.Id;
            // The first problem wins: the reader's tag, then the code, heading, clearing account,
            // amounts on both sides, party and a repeated code, branch and party.
            var issue = row.Issue
                ?? (matches == 0 ? IssueUnknownCode
                    : matches > 1 ? IssueAmbiguousCode
                    : !account.IsPostable ? IssueHeading
                    : account.Id == clearing.Id ? IssueClearingAccount
                    : row.Debit != 0m && row.Credit != 0m ? IssueBothSides
                    : derived.HasValue && row.PartyId.HasValue && (row.PartyType, row.PartyId) != (derived.Value.Type, derived.Value.Id) ? IssuePartyMismatch
                    : !seen.Add((row.Code, row.BranchId, partyType, partyId)) ? IssueDuplicate
                    : null);
            batch.AddLine(GuidGenerator.Create(), new OpeningBalanceBatchLineArgs
            {
                LineNumber = ++number,
                Kind = OpeningBalanceBatchLineKind.Normal,
                AccountCode = Clip(row.Code, 128),
                AccountName = account is null ? null : Clip(NameOf(account), 512),
                AccountId = account?.Id,
                Debit = row.Debit,
                Credit = row.Credit,
                PartyType = partyType,
                PartyId = partyId,
                BranchId = row.BranchId,
                Notes = row.Notes,
                Issue = issue
            });
        }

        // The file's own difference, patient rows included, is offset by the rounding line. For
        // example, debits of 1,000.40 against credits of 1,000.00 give 0.40, credited to rounding.
        var difference = Piastre(rows.Sum(r => r.Debit - r.Credit));
        if (difference != 0m)
        {
            batch.AddLine(GuidGenerator.Create(), new OpeningBalanceBatchLineArgs
            {
                LineNumber = ++number,
                Kind = OpeningBalanceBatchLineKind.Rounding,
                AccountCode = rounding?.Code,
                AccountName = rounding is null ? null : Clip(NameOf(rounding), 512),
                AccountId = rounding?.Id,
                Debit = difference < 0m ? -difference : 0m,
                Credit = difference > 0m ? difference : 0m
            });
        }

        var (receivable, credit) = await PatientTotalsAsync(input.CutoffDate.Date);
        batch.SetTotals(
            batch.Lines.Sum(x => x.Debit),
            batch.Lines.Sum(x => x.Credit),
            difference,
            -batch.PostedLines.Sum(x => x.Net),
            receivable - credit);

        await BatchRepository.InsertAsync(batch, autoSave: true);
        return FR.Ok(await ToDetailAsync(batch)).ToResultDto();
    }

    /// <summary>
    /// إنشاء دفعة تسوية المرضى: الفرق بين صافي المرضى المُدخَل من العميل وصافي شجرة المرضى في الدفتر
    /// يُقيَّد على حساب التسوية المختار (الموجب مدين والسالب دائن).
    /// </summary>
    [Authorize("GeneralLedger.OpeningBalances.Batches.Create")]
    public virtual async Task<ResultDto<OpeningBalanceBatchDetailDto>> CreatePatientReconciliationAsync(CreatePatientReconciliationBatchDto input)
    {
        // Both dates are required, the same as for zeroing.
        if (input is null || input.CutoffDate == default || input.PostingDate == default)
        {
            return Fail<OpeningBalanceBatchDetailDto>("OpeningBalanceBatch:DatesRequired");
        }

        // لا ترحيل قبل تاريخ الجرد
        if (input.PostingDate.Date < input.CutoffDate.Date)
        {
            // The posting date may fall after the cutoff but never before it.
            return Fail<OpeningBalanceBatchDetailDto>("OpeningBalanceBatch:PostingBeforeAsOf");
        }

        // The client supplies remainder and advance as separate non-negative figures.
        if (input.ClientPatientRemainder < 0m || input.ClientPatientAdvance < 0m)
        {
            return Fail<OpeningBalanceBatchDetailDto>("OpeningBalanceBatch:ClientTotalsNegative");
        }

        // Amounts must already carry at most two decimals. For example, 12.345 is rejected because
        // Piastre turns it into 12.35.
        if (Piastre(input.ClientPatientRemainder) != input.ClientPatientRemainder ||
            Piastre(input.ClientPatientAdvance) != input.ClientPatientAdvance)
        {
            return Fail<OpeningBalanceBatchDetailDto>("OpeningBalanceBatch:AmountPrecision");
        }

        // A null role becomes an empty string, which is never a pickable identifier.
        var role = input.ReconciliationRoleIdentifier?.Trim() ?? string.Empty;
        if (!PickableRoleIdentifiers().Contains(role))
        {
            return Fail<OpeningBalanceBatchDetailDto>("OpeningBalanceBatch:RoleNotAllowed", role);
        }

        // The account is resolved by its role identifier, then must be postable and must sit
        // outside the patient subtree.
        var account = await AccountRepository.FirstOrDefaultAsync(a => a.Identifier == role);
        if (account is null)
        {
            return Fail<OpeningBalanceBatchDetailDto>("Posting:RoleNotMapped", role);
        }

        if (!account.IsPostable)
        {
            return Fail<OpeningBalanceBatchDetailDto>("Posting:AccountNotPostable", account.Code);
        }

        if (CutoverLedgerQueries.IsInSubtree(account, await PatientParentsAsync()))
        {
            return Fail<OpeningBalanceBatchDetailDto>("OpeningBalanceBatch:ReconciliationAccountIsPatient", account.Code);
        }

        // Posting will need the clearing account, so its absence fails here rather than later.
        if (await ClearingAccountAsync() is null)
        {
            return Fail<OpeningBalanceBatchDetailDto>("OpeningBalanceBatch:ClearingNotMapped");
        }

        // Only one reconciliation may be active, whether it is posted or is a draft whose ledger
        // record exists.
        if (await HasActiveAsync(OpeningBalanceBatchKind.PatientReconciliation))
        {
            return Fail<OpeningBalanceBatchDetailDto>("OpeningBalanceBatch:AnotherActiveBatch");
        }

        // A posted trial-balance batch is required. Its ExcludedPatientNet is later compared with
        // the client net by BlockingIssuesAsync.
        var load = await ActiveTrialBalanceAsync();
        if (load is null)
        {
            return Fail<OpeningBalanceBatchDetailDto>("OpeningBalanceBatch:ReconciliationNeedsLoad");
        }

        // This snapshot of the ledger totals is what ApproveAsync and PostAsync later compare
        // against the live ledger.
        var (receivable, credit) = await PatientTotalsAsync(input.CutoffDate.Date);
        var batch = OpeningBalanceBatchEntity.CreatePatientReconciliation(
            GuidGenerator.Create(), CurrentTenant.Id, input.CutoffDate, input.PostingDate,
            Clip(input.Description, 512),
            account.Id, input.ClientPatientRemainder, input.ClientPatientAdvance,
            receivable, credit, CurrentUser.Id);

        // Both nets are set by the entity factory from the figures passed in. For example, a
        // client net of 9,000.00 against a ledger net of 8,750.25 gives 249.75, posted as a debit
        // to the reconciliation account. The clearing side is added only when the batch is posted.
        var difference = Piastre(batch.ClientPatientNet!.Value - batch.LedgerPatientNet!.Value);
        if (difference != 0m)
        {
            batch.AddLine(GuidGenerator.Create(), new OpeningBalanceBatchLineArgs
            {
                LineNumber = 1,
                Kind = OpeningBalanceBatchLineKind.Normal,
                AccountCode = account.Code,
                AccountName = Clip(NameOf(account), 512),
                AccountId = account.Id,
                Debit = difference > 0m ? difference : 0m,
                Credit = difference < 0m ? -difference : 0m,
                Notes = Localizer["OpeningBalanceBatch:PatientLineNotes"]
            });
        }
        else
        {
            // فرق صفر لا يُنشأ له قيد
            return Fail<OpeningBalanceBatchDetailDto>("OpeningBalanceBatch:NoPatientDifference");
        }

        // Reconciliation has no rounding residual. The negated difference and the ledger net go
        // into the stored totals.
        batch.SetTotals(
            batch.Lines.Sum(x => x.Debit), batch.Lines.Sum(x => x.Credit),
            0m,
            -difference,
            receivable - credit);

        await BatchRepository.InsertAsync(batch, autoSave: true);
        return FR.Ok(await ToDetailAsync(batch)).ToResultDto();
    }

    /// <summary>
    /// موافقة مستقلة على دفعة معلّقة تتطلب الموافقة (لا يوافق المُنشئ على دفعته)، بشرط عدم تغيّر أرصدة المرضى.
    /// </summary>
    [Authorize("GeneralLedger.OpeningBalances.Batches.Approve")]
    public virtual async Task<ResultDto<OpeningBalanceBatchDto>> ApproveAsync(Guid id)
    {
        var batch = await FindAsync(id);
        if (batch is null)
        {
            return Fail<OpeningBalanceBatchDto>("OpeningBalanceBatch:NotFound");
        }

        // Only draft batches that the entity marks as needing approval, and that are not yet
        // approved, can be approved.
        if (batch.Status != OpeningBalanceBatchStatus.Draft)
        {
            return Fail<OpeningBalanceBatchDto>("OpeningBalanceBatch:NotDraft");
        }

        if (!batch.RequiresApproval)
        {
            return Fail<OpeningBalanceBatchDto>("OpeningBalanceBatch:ApprovalNotRequired");
        }

        if (batch.IsApproved)
        {
            return Fail<OpeningBalanceBatchDto>("OpeningBalanceBatch:AlreadyApproved");
        }

        // The entity decides independence. Any refusal is reported as self-approval.
        if (!batch.IsIndependentApprover(CurrentUser.Id))
        {
            return Fail<OpeningBalanceBatchDto>("OpeningBalanceBatch:SelfApproval");
        }

        // If the live patient totals, rounded to two decimals, differ from the snapshot taken at
        // creation, approval is refused.
        var stale = await PatientFiguresChangedAsync(batch);
        if (stale is not null)
        {
            return Fail<OpeningBalanceBatchDto>(stale);
        }

        // Approval time and approver are recorded, and the change is saved immediately.
        batch.Approve(Clock.Now, CurrentUser.Id);
        await BatchRepository.UpdateAsync(batch, autoSave: true);
        return FR.Ok(await ToDtoAsync(batch)).ToResultDto();
    }

    /// <summary>
    /// ترحيل دفعة معلّقة: القفل أولاً ثم كشف القيد الموجود ثم عقد Engine بسطور الدفعة وسطور حساب التصفية (قيد واحد).
    /// </summary>
    [Authorize("GeneralLedger.OpeningBalances.Batches.Post")]
    [UnitOfWork(true)]
    public virtual async Task<ResultDto<OpeningBalanceBatchDto>> PostAsync(Guid id)
    {
        var batch = await FindAsync(id);
        if (batch is null)
        {
            return Fail<OpeningBalanceBatchDto>("OpeningBalanceBatch:NotFound");
        }

        // The lock is taken before any check, so competing post, reverse or discard calls of the
        // same kind in the same tenant cannot interleave with the existence check and the write.
        await PostingLock.AcquireAsync(KindLockKey(batch.Kind));

        // كشف القيد الموجود يسبق كل التحققات: دفعة معلّقة رُحّل قيدها تُلحَق به بلا ازدواج
        if (batch.Status == OpeningBalanceBatchStatus.Draft && await RecordExistsAsync(ReferenceOf(batch)))
        {
            // A draft whose deterministic reference already has a posting record is matched
            // against that record and marked from it, instead of being posted a second time.
            return await SyncFromLedgerAsync(batch);
        }

        // forPost adds the live-ledger comparisons. Only the first blocking message is returned.
        var issues = await BlockingIssuesAsync(batch, forPost: true);
        if (issues.Count > 0)
        {
            return FR.Fail<OpeningBalanceBatchDto>(new Error(issues[0])).ToResultDto();
        }

        var clearing = await ClearingAccountAsync(); // ليس null هنا: غيابه سبب منع
        var reference = ReferenceOf(batch);
        // The batch posting date is tagged as UTC without any conversion. The deterministic
        // reference ties the ledger entry back to this batch.
        var request = new PostingRequestDto
        {
            RuleKey = RuleKeyOf(batch.Kind),
            Date = DateTime.SpecifyKind(batch.PostingDate, DateTimeKind.Utc),
            ReferenceId = reference,
            Lines = BuildPostingLines(batch, clearing!.Id)
        };

        // An AlreadyPosted failure, recognized by the error's code metadata, is treated as
        // success. Any other failure is returned with its first message.
        var posted = await PostingService.PostAsync(request);
        if (!posted.IsSuccess && ErrorCode(posted) != "Posting:AlreadyPosted")
        {
            return FR.Fail<OpeningBalanceBatchDto>(new Error(FirstError(posted))).ToResultDto();
        }

        // AlreadyPosted: القيد مرحّل سابقاً فتُعلَّم الدفعة مرحّلة
        batch.MarkPosted(reference, Clock.Now, CurrentUser.Id);
        // Status, reference and posting time are saved together with the ledger entry inside the
        // same transaction.
        await BatchRepository.UpdateAsync(batch, autoSave: true);
        return FR.Ok(await ToDtoAsync(batch)).ToResultDto();
    }

    /// <summary>
    /// إلغاء دفعة مرحّلة = عملية «إلغاء» تعكس سطورها الأصلية بتاريخ ترحيل الدفعة.
    /// </summary>
    [Authorize("GeneralLedger.OpeningBalances.Batches.Reverse")]
    [UnitOfWork(true)]
    public virtual async Task<ResultDto<OpeningBalanceBatchDto>> ReverseAsync(Guid id, ReverseOpeningBalanceBatchDto input)
    {
        var batch = await FindAsync(id);
        if (batch is null)
        {
            return Fail<OpeningBalanceBatchDto>("OpeningBalanceBatch:NotFound");
        }

        // Reversal needs a posted batch with a recorded reference, because that reference
        // identifies the ledger entry to reverse.
        if (batch.Status != OpeningBalanceBatchStatus.Posted || batch.PostedReference is null)
        {
            return Fail<OpeningBalanceBatchDto>("OpeningBalanceBatch:NotPosted");
        }

        if (input is null || input.ReversalDate == default)
        {
            return Fail<OpeningBalanceBatchDto>("OpeningBalanceBatch:ReversalDateRequired");
        }

        if (string.IsNullOrWhiteSpace(input.Reason))
        {
            return Fail<OpeningBalanceBatchDto>("Posting:ReasonRequired");
        }

        // The reason is measured after trimming, and its limit is 1,024 characters.
        if (input.Reason.Trim().Length > 1024)
        {
            return Fail<OpeningBalanceBatchDto>("Posting:ReasonTooLong");
        }

        // تاريخ الإلغاء مثبت بتاريخ ترحيل الدفعة
        if (input.ReversalDate.Date != batch.PostingDate.Date)
        {
            return Fail<OpeningBalanceBatchDto>("OpeningBalanceBatch:ReversalDatePinned", batch.PostingDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        // Input validation comes first. The lock is then taken before the dependency check and the
        // ledger call.
        await PostingLock.AcquireAsync(KindLockKey(batch.Kind));

        // لا إلغاء للتصفير قبل إلغاء تسوية المرضى النشطة
        if (batch.Kind == OpeningBalanceBatchKind.CutoverZero && await HasActiveAsync(OpeningBalanceBatchKind.PatientReconciliation))
        {
            return Fail<OpeningBalanceBatchDto>("OpeningBalanceBatch:ReverseReconciliationFirst");
        }

        // Reverses the whole entry under the stored reference, dated on the batch posting date,
        // which is the only date accepted above. The trimmed reason is stored.
        var reversed = await PostingService.ReverseAsync(new ReversePostingRequestDto
        {
            ReferenceId = batch.PostedReference,
            Date = DateTime.SpecifyKind(input.ReversalDate.Date, DateTimeKind.Utc),
            Reason = input.Reason.Trim(),
            KeepDimensions = true // نفس الفرع والجهة كالأصل
        });

        // AlreadyReversed counts as success, so the batch is still marked as reversed.
        if (!reversed.IsSuccess && ErrorCode(reversed) != "Posting:AlreadyReversed")
        {
            return FR.Fail<OpeningBalanceBatchDto>(new Error(FirstError(reversed))).ToResultDto();
        }

        // The same trimmed reason and the requested reversal date are stored on the batch.
        batch.MarkReversed(input.ReversalDate, input.Reason.Trim(), Clock.Now, CurrentUser.Id);
        await BatchRepository.UpdateAsync(batch, autoSave: true);
        return FR.Ok(await ToDtoAsync(batch)).ToResultDto();
    }

    /// <summary>
    /// حذف دفعة لم تُرحّل بعد، تحت القفل وبعد التأكد من عدم وجود قيد مرحّل لها.
    /// </summary>
    [Authorize("GeneralLedger.OpeningBalances.Batches.Create")]
    [UnitOfWork(true)]
    public virtual async Task<ResultDto> DiscardAsync(Guid id)
    {
        var batch = await BatchRepository.FindAsync(id);
        if (batch is null)
        {
            return FR.Fail(new Error(Localizer["OpeningBalanceBatch:NotFound"])).ToResultDto();
        }

        await PostingLock.AcquireAsync(KindLockKey(batch.Kind));

        // Status is checked only after the lock is held.
        if (batch.Status != OpeningBalanceBatchStatus.Draft)
        {
            return FR.Fail(new Error(Localizer["OpeningBalanceBatch:NotDraft"])).ToResultDto();
        }

        // Any posting record under the batch reference blocks deletion even while the batch is
        // still a draft. PostAsync can synchronize such a batch instead.
        if (await RecordExistsAsync(ReferenceOf(batch)))
        {
            return FR.Fail(new Error(Localizer["OpeningBalanceBatch:PostedInLedger"])).ToResultDto();
        }

        // The batch is removed and saved immediately.
        await BatchRepository.DeleteAsync(batch, autoSave: true);
        return FR.Ok().ToResultDto();
    }
}
