/*
 * Supplies the private helpers behind the batch service. These build posting lines with per-branch
 * clearing lines, list the reasons that block posting, detect active batches and existing ledger
 * records, align a draft with a ledger entry already written, and query the patient subtree.
 * BlockingIssuesAsync serves two callers: ToDetailAsync calls it for display with forPost false,
 * and PostAsync calls it with forPost true, which adds comparisons against the live ledger.
 * BuildPostingLines serves both PostAsync and LedgerRecordMatchesAsync, so an existing record is
 * checked against exactly the lines that would be posted. Amounts are rounded to two decimals,
 * midpoints away from zero, by Piastre. DTO mapping and small formatting helpers sit at the end.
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
using Microsoft.Extensions.Localization;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;
using FR = FluentResults.Result;

namespace RenneVel.GeneralLedger.OpeningBalance;

public partial class OpeningBalanceBatchAppService
{
    /// <summary>
    /// سطور القيد: سطور الدفعة كما هي + سطر حساب التصفية لكل فرع يوازن سطور ذلك الفرع.
    /// </summary>
    private List<PostingLineDto> BuildPostingLines(OpeningBalanceBatchEntity batch, Guid clearingAccountId)
    {
        // دفعة التصفير تُرحّل بأبعادها (الفرع والطرف) كما هي
        var keepDimensions = batch.Kind == OpeningBalanceBatchKind.CutoverZero;
        // Posted lines are copied unchanged, and a missing note falls back to the batch
        // description. When dimensions are not kept, a line without a branch is routed to the
        // head-office branch.
        var lines = batch.PostedLines.Select(x => new PostingLineDto
        {
            AccountId = x.AccountId,
            Debit = x.Debit,
            Credit = x.Credit,
            BranchId = x.BranchId,
            PartyType = x.PartyType,
            PartyId = x.PartyId,
            Notes = x.Notes ?? batch.Description,
            KeepDimensions = keepDimensions,
            UseHeadOfficeBranch = !keepDimensions && !x.BranchId.HasValue
        }).ToList();

        var clearingLines = new List<PostingLineDto>();
        // The localized note is resolved once for every clearing line.
        var clearingNotes = Localizer["OpeningBalanceBatch:ClearingLineNotes"].Value;

        // سطر تصفية لكل فرع متوازن داخل الفرع
        foreach (var group in batch.PostedLines.GroupBy(x => x.BranchId).OrderBy(x => x.Key))
        {
            // One clearing line offsets each branch's net. For example, a branch with lines
            // netting +300.00 and -100.00 gets a Credit of 200.00. A branch that nets to zero gets
            // no line. Lines without a branch form their own group, which sorts first.
            var amount = group.Sum(x => x.Net);
            if (amount == 0m)
            {
                continue;
            }
            clearingLines.Add(new PostingLineDto
            {
                AccountId = clearingAccountId,
                BranchId = group.Key,
                Debit = amount < 0m ? -amount : 0m,
                Credit = amount > 0m ? amount : 0m,
                Notes = clearingNotes,
                KeepDimensions = keepDimensions,
                UseHeadOfficeBranch = !keepDimensions && !group.Key.HasValue
            });
        }

        // Batch lines come first and clearing lines after them. The total count is what
        // LedgerRecordMatchesAsync compares against the journal rows.
        return lines.Concat(clearingLines).ToList();
    }

    /// <summary>
    /// أسباب منع الترحيل بالبيانات الحالية (نفس النصوص المعروضة في التفاصيل). في forPost (لحظة الترحيل فقط) يُعاد
    /// التحقق من الأرصدة الحية مقابل اللقطة المحفوظة.
    /// </summary>
    private async Task<List<string>> BlockingIssuesAsync(OpeningBalanceBatchEntity batch, bool forPost)
    {
        // The list holds localized messages, not keys.
        var issues = new List<string>();
        // A non-draft batch yields exactly this one reason, with no further checks.
        if (batch.Status != OpeningBalanceBatchStatus.Draft)
        {
            issues.Add(Localizer["OpeningBalanceBatch:NotDraft"]);
            return issues;
        }

        // A missing clearing account is recorded but checking continues, so all reasons are
        // reported together.
        var clearing = await ClearingAccountAsync();
        if (clearing is null)
        {
            issues.Add(Localizer["OpeningBalanceBatch:ClearingNotMapped"]);
        }

        // The message includes the number of flagged lines.
        if (batch.Lines.Any(x => x.Issue is not null))
        {
            issues.Add(Localizer["OpeningBalanceBatch:LinesHaveIssues", batch.Lines.Count(x => x.Issue is not null)]);
        }

        if (!batch.PostedLines.Any())
        {
            issues.Add(Localizer["OpeningBalanceNoLines"]);
        }

        switch (batch.Kind)
        {
            case OpeningBalanceBatchKind.TrialBalance:
                // The tolerance comes from settings and is compared with the absolute difference.
                // For example, a difference of -1.50 against the default 1.00 blocks posting.
                var tolerance = await RoundingToleranceAsync();
                if (Math.Abs(batch.RoundingDifference) > tolerance)
                {
                    issues.Add(Localizer["OpeningBalanceBatch:DifferenceAboveTolerance", Money(batch.RoundingDifference), Money(tolerance)]);
                }

                // A non-zero difference needs its rounding line to carry an account.
                if (batch.RoundingDifference != 0m && batch.Lines.Any(x => x.Kind == OpeningBalanceBatchLineKind.Rounding && !x.AccountId.HasValue))
                {
                    issues.Add(Localizer["OpeningBalanceBatch:RoundingAccountMissing"]);
                }

                // The batch itself is excluded, so only other batches count as active.
                if (await HasActiveAsync(OpeningBalanceBatchKind.TrialBalance, exceptId: batch.Id))
                {
                    issues.Add(Localizer["OpeningBalanceBatch:AnotherActiveBatch"]);
                }
                break;

            case OpeningBalanceBatchKind.CutoverZero:
                // The same blockers as at creation, evaluated at the batch's as-of date.
                var blocker = await ZeroBlockerAsync(batch.AsOfDate, exceptId: batch.Id);
                if (blocker is not null)
                {
                    issues.Add(Localizer[blocker]);
                }

                // Re-querying the ledger runs only at post time, and only when no other reason was
                // found.
                if (forPost && clearing is not null && issues.Count == 0 && await ZeroingChangedAsync(batch, clearing.Id))
                {
                    issues.Add(Localizer["OpeningBalanceBatch:LedgerChanged"]);
                }
                break;
            case OpeningBalanceBatchKind.PatientReconciliation:
                // Reconciliation can never be posted without approval.
                if (!batch.IsApproved)
                {
                    issues.Add(Localizer["OpeningBalanceBatch:NotApproved"]);
                }

                if (await HasActiveAsync(OpeningBalanceBatchKind.PatientReconciliation, exceptId: batch.Id))
                {
                    issues.Add(Localizer["OpeningBalanceBatch:AnotherActiveBatch"]);
                }

                // The client net has to match the latest posted trial balance's ExcludedPatientNet
                // exactly. A missing client net never matches.
                var load = await ActiveTrialBalanceAsync();
                if (load is null)
                {
                    issues.Add(Localizer["OpeningBalanceBatch:ReconciliationNeedsLoad"]);
                }
                else if (batch.ClientPatientNet != load.ExcludedPatientNet)
                {
                    issues.Add(Localizer["OpeningBalanceBatch:ClientFiguresDifferFromFile", Money(batch.ClientPatientNet.GetValueOrDefault()), Money(load.ExcludedPatientNet)]);
                }

                // The stale-snapshot check runs only at post time and only when nothing else
                // blocks.
                if (forPost && issues.Count == 0)
                {
                    var stale = await PatientFiguresChangedAsync(batch);
                    if (stale is not null)
                    {
                        issues.Add(Localizer[stale]);
                    }
                }
                break;
        }

        return issues;
    }

    /// <summary>سبب حظر التصفير (أو null).</summary>
    private async Task<string> ZeroBlockerAsync(DateTime cutoffDate, Guid? exceptId)
    {
        // Returns a resource key that the caller localizes, checking in this order: another active
        // cutover-zero batch, then a posted batch of another kind dated on or before the cutoff,
        // then a reversed batch that spans the cutoff.
        if (await HasActiveAsync(OpeningBalanceBatchKind.CutoverZero, exceptId))
        {
            return "OpeningBalanceBatch:AnotherActiveBatch";
        }

        // دفعة مرحّلة من نوع آخر بتاريخ لا يتجاوز الجرد تمنع التصفير
        var query = (await BatchRepository.GetQueryableAsync())
            .Where(x => x.Status == OpeningBalanceBatchStatus.Posted && x.Kind != OpeningBalanceBatchKind.CutoverZero
                && x.PostingDate <= cutoffDate);
        if (await AsyncExecuter.AnyAsync(query))
        {
            return "OpeningBalanceBatch:LoadBeforeZero";
        }

        // دفعة مُلغاة تمتد بين ما قبل الجرد وما بعده
        var straddling = (await BatchRepository.GetQueryableAsync())
            .Where(x => x.Status == OpeningBalanceBatchStatus.Reversed && x.Kind != OpeningBalanceBatchKind.CutoverZero
                && x.PostingDate <= cutoffDate && x.ReversalDate > cutoffDate);
        return await AsyncExecuter.AnyAsync(straddling) ? "OpeningBalanceBatch:ReversalStraddlesCutoff" : null;
    }

    /// <summary>
    /// آخر دفعة ميزان مراجعة مرحّلة.
    /// </summary>
    private async Task<OpeningBalanceBatchEntity> ActiveTrialBalanceAsync()
    {
        // The most recently posted trial balance, by PostedAt. The result is null when there is
        // none.
        var query = (await BatchRepository.GetQueryableAsync())
            .Where(x => x.Kind == OpeningBalanceBatchKind.TrialBalance && x.Status == OpeningBalanceBatchStatus.Posted)
            .OrderByDescending(x => x.PostedAt);

        return await AsyncExecuter.FirstOrDefaultAsync(query);
    }

    /// <summary>
    /// هل توجد دفعة نشطة من النوع: مرحّلة، أو معلّقة لها قيد ترحيل غير ملغى.
    /// </summary>
    private async Task<bool> HasActiveAsync(OpeningBalanceBatchKind kind, Guid? exceptId = null)
    {
        // Active means posted, or a draft whose reference has a posting record that has not been
        // reversed. Reversed batches are never active.
        var query = (await BatchRepository.GetQueryableAsync())
            .Where(x => x.Kind == kind)
            .WhereIf(exceptId.HasValue, x => x.Id != exceptId);

        if (await AsyncExecuter.AnyAsync(query.Where(x => x.Status == OpeningBalanceBatchStatus.Posted)))
        {
            return true;
        }

        // These drafts are only active if a ledger record was written for them without the batch
        // being updated.
        var draftIds = await AsyncExecuter.ToListAsync(query
            .Where(x => x.Status == OpeningBalanceBatchStatus.Draft)
            .Select(x => x.Id));
        if (draftIds.Count == 0)
        {
            return false;
        }

        var references = draftIds.Select(id => ReferenceOf(kind, id)).ToList();
        // The query fetches both the original entries and any reversals that point back to them.
        var records = await AsyncExecuter.ToListAsync((await PostingRecordRepository.GetQueryableAsync())
            .Where(x => references.Contains(x.ReferenceId)
                || (x.OriginalReferenceId != null && references.Contains(x.OriginalReferenceId)))
            .Select(x => new { x.ReferenceId, x.OriginalReferenceId, x.TransactionType }));

        // For example, if draft X has a Posting record R and a Reversal record whose
        // OriginalReferenceId is R, then X is not active.
        var reversed = records
            .Where(x => x.TransactionType == TransactionTypeEnum.Reversal)
            .Select(x => x.OriginalReferenceId)
            .ToHashSet();
        return records.Any(x => x.TransactionType == TransactionTypeEnum.Posting && !reversed.Contains(x.ReferenceId));
    }

    private async Task<bool> RecordExistsAsync(string referenceId)
    {
        // Records of any transaction type count.
        var query = (await PostingRecordRepository.GetQueryableAsync()).Where(x => x.ReferenceId == referenceId);
        return await AsyncExecuter.AnyAsync(query);
    }

    /// <summary>
    /// إلحاق دفعة معلّقة بقيد مرحّل موجود لها: تُعلَّم مرحّلة (ومُلغاة إن وُجد قيد إلغائه) إذا طابق القيد سطورها.
    /// </summary>
    private async Task<ResultDto<OpeningBalanceBatchDto>> SyncFromLedgerAsync(OpeningBalanceBatchEntity batch)
    {
        var reference = ReferenceOf(batch);
        // A synchronized batch still needs approval when approval is required.
        if (batch.RequiresApproval && !batch.IsApproved)
        {
            return Fail<OpeningBalanceBatchDto>("OpeningBalanceBatch:NotApproved");
        }

        // A record that does not match leaves the batch as a draft and returns the reference in
        // the error.
        if (!await LedgerRecordMatchesAsync(batch, reference))
        {
            return Fail<OpeningBalanceBatchDto>("OpeningBalanceBatch:LedgerRecordMismatch", reference);
        }

        // The batch is marked posted first. If a reversal record exists under the derived reversal
        // reference, it is also marked reversed, using that record's date and reason.
        batch.MarkPosted(reference, Clock.Now, CurrentUser.Id);

        var reversal = await PostingRecordRepository.FirstOrDefaultAsync(x => x.ReferenceId == PostingConsts.ReversalReferenceOf(reference));
        if (reversal is not null)
        {
            batch.MarkReversed(reversal.PostingDate, reversal.Reason ?? string.Empty, Clock.Now, CurrentUser.Id);
        }

        await BatchRepository.UpdateAsync(batch, autoSave: true);
        return FR.Ok(await ToDtoAsync(batch)).ToResultDto();
    }

    /// <summary>
    /// هل يطابق القيد المرحّل بالمرجع الدفعة: نفس القاعدة والتاريخ وعدد السطور ومجموعي المدين والدائن.
    /// </summary>
    private async Task<bool> LedgerRecordMatchesAsync(OpeningBalanceBatchEntity batch, string reference)
    {
        // The record must be a Posting type with this kind's rule key and the same posting date,
        // compared by date only.
        var record = await PostingRecordRepository.FirstOrDefaultAsync(x => x.ReferenceId == reference);
        var clearing = await ClearingAccountAsync();
        if (record is null || clearing is null || record.RuleKey != RuleKeyOf(batch.Kind)
            || record.TransactionType != TransactionTypeEnum.Posting
            || record.PostingDate.Date != batch.PostingDate.Date)
        {
            return false;
        }

        // The expected lines are rebuilt with the current clearing account, in the same way
        // PostAsync would post them.
        var expected = BuildPostingLines(batch, clearing.Id);
        var journalReference = PostingConsts.JournalReferenceOf(reference);
        var journals = await AsyncExecuter.ToListAsync((await JournalRepository.GetQueryableAsync())
            .Where(x => x.ReferenceId == journalReference && x.TransactionType == TransactionTypeEnum.Posting)
            .Select(x => new { x.Debit, x.Credit }));

        // Compares the row count and the debit and credit totals, with expected lines rounded one
        // by one. Line contents are not compared. For example, three expected lines totalling
        // 500.00 on each side need three journal rows with the same totals.
        return journals.Count == expected.Count
            && journals.Sum(x => x.Debit) == expected.Sum(x => Piastre(x.Debit))
            && journals.Sum(x => x.Credit) == expected.Sum(x => Piastre(x.Credit));
    }

    /// <summary>
    /// Copies until the target reaches maxBytes or the source ends. Each read is capped by the
    /// remaining room. For example, with maxBytes at 100,000, the first read takes at most 81,920
    /// bytes and the second at most 18,080. The target must support Length, and truncation is not
    /// signalled.
    /// </summary>
    private static async Task CopyCappedAsync(Stream source, Stream target, long maxBytes)
    {
        var chunk = new byte[81920];
        int read;
        while (target.Length < maxBytes &&
               (read = await source.ReadAsync(chunk.AsMemory(0, (int)Math.Min(chunk.Length, maxBytes - target.Length)))) > 0)
        {
            await target.WriteAsync(chunk.AsMemory(0, read));
        }
    }

    /// <summary>
    /// تحقق أن مجموعات التصفير الحالية (بعد التقريب) تطابق سطور الدفعة المحفوظة.
    /// </summary>
    private async Task<bool> ZeroingChangedAsync(OpeningBalanceBatchEntity batch, Guid clearingAccountId)
    {
        // Recomputes the groups exactly as CreateCutoverZeroAsync does: rounded, zero nets
        // dropped, the same sign mapping.
        var current = (await ZeroingGroupsAsync(batch.AsOfDate, clearingAccountId))
            .Select(g => (g.AccountId, g.BranchId, g.PartyType, g.PartyId, Net: Piastre(g.Net)))
            .Where(x => x.Net != 0m)
            .Select(x => (x.AccountId, x.BranchId, x.PartyType, x.PartyId, Debit: x.Net < 0m ? -x.Net : 0m, Credit: x.Net > 0m ? x.Net : 0m))
            .OrderBy(x => x.AccountId).ThenBy(x => x.BranchId).ThenBy(x => x.PartyType).ThenBy(x => x.PartyId)
            .ToList();

        // A stored line without an account compares as Guid.Empty.
        var stored = batch.Lines
            .Select(x => (AccountId: x.AccountId ?? Guid.Empty, x.BranchId, x.PartyType, x.PartyId, x.Debit, x.Credit))
            .OrderBy(x => x.AccountId).ThenBy(x => x.BranchId).ThenBy(x => x.PartyType).ThenBy(x => x.PartyId)
            .ToList();

        // Both lists use the same ordering, and tuple equality covers every field. Any added,
        // removed or altered group therefore counts as a change.
        return !current.SequenceEqual(stored);
    }

    /// <summary>هل تغيّر رصيدا شجرة المرضى عن اللقطة المحفوظة في الدفعة؟</summary>
    private async Task<string> PatientFiguresChangedAsync(OpeningBalanceBatchEntity batch)
    {
        // The live totals are rounded before the comparison. The result is a resource key, or null
        // when nothing changed.
        var (receivable, credit) = await PatientTotalsAsync(batch.AsOfDate);
        return Piastre(receivable) != batch.LedgerPatientReceivable || Piastre(credit) != batch.LedgerPatientCredit
            ? "OpeningBalanceBatch:PatientFiguresChanged"
            : null;
    }

    /// <summary>
    /// صافيات شجرة المرضى حتى تاريخ الجرد مجمّعة بالحساب والفرع والطرف.
    /// </summary>
    private async Task<List<LedgerGroupNet>> ZeroingGroupsAsync(DateTime cutoffDate, Guid clearingAccountId)
    {
        // Each call reloads the patient parents, so the result reflects the current chart.
        var patientParents = await PatientParentsAsync();
        var journals = await JournalRepository.GetQueryableAsync();
        var accounts = await AccountRepository.GetQueryableAsync();

        return await AsyncExecuter.ToListAsync(CutoverLedgerQueries.ZeroingGroups(
            journals, accounts, cutoffDate, patientParents, clearingAccountId));
    }

    /// <summary>الرصيدان الموحّدان لشجرة المرضى بتاريخ الجرد.</summary>
    private async Task<(decimal Receivable, decimal Credit)> PatientTotalsAsync(DateTime cutoffDate)
    {
        // Receivable and credit as of the cutoff, summed over the current patient subtree without
        // the clearing account (none when it is unmapped).
        return await CutoverLedgerQueries.PatientTotalsAsync(
            await JournalRepository.GetQueryableAsync(),
            await AccountRepository.GetQueryableAsync(),
            cutoffDate, await PatientParentsAsync(), (await ClearingAccountAsync())?.Id ?? Guid.Empty, AsyncExecuter);
    }

    /// <summary>معرّفات آباء شجرة المرضى.</summary>
    private async Task<List<Guid>> PatientParentsAsync()
    {
        // The parent ids that define the patient subtree used by the zeroing, totals and
        // role-account checks.
        return await CutoverLedgerQueries.GetPatientSubtreeParentIdsAsync(
            await AccountRepository.GetQueryableAsync(), AsyncExecuter);
    }

    private async Task<AccountEntity> ClearingAccountAsync()
    {
        // An account mapped to CutoverClearing that is not postable counts as unmapped.
        var query = (await AccountRepository.GetQueryableAsync())
            .Where(a => a.Identifier == "CutoverClearing" && a.IsPostable);
        return await AsyncExecuter.FirstOrDefaultAsync(query);
    }

    private async Task<decimal> ClearingBalanceAsync(Guid clearingAccountId)
    {
        // An all-time balance, debits minus credits, with no date filter.
        var query = (await JournalRepository.GetQueryableAsync())
            .Where(x => x.AccountId == clearingAccountId);
        return await AsyncExecuter.SumAsync(query.Select(x => x.Debit - x.Credit));
    }

    private async Task<decimal> RoundingToleranceAsync()
    {
        var raw = await SettingProvider.GetOrNullAsync("GeneralLedger.OpeningBalances.RoundingTolerance");
        // The setting is parsed with the invariant culture. An unset, unparsable or negative value
        // falls back to 1.00. For example, "0.05" gives 0.05 and "-1" gives 1.00.
        return decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var tolerance) && tolerance >= 0m
            ? tolerance
            : 1.00m;
    }

    private async Task<OpeningBalanceBatchEntity> FindAsync(Guid id)
    {
        var query = (await BatchRepository.WithDetailsAsync(x => x.Lines))
            .Where(x => x.Id == id);
        return await AsyncExecuter.FirstOrDefaultAsync(query);
    }

    private async Task<OpeningBalanceBatchDetailDto> ToDetailAsync(OpeningBalanceBatchEntity batch)
    {
        // Issues are computed only for drafts, in display mode without the live-ledger
        // comparisons.
        var issues = batch.Status == OpeningBalanceBatchStatus.Draft
            ? await BlockingIssuesAsync(batch, forPost: false)
            : new List<string>();

        var clearing = await ClearingAccountAsync();
        // The clearing balance is null when no clearing account is mapped, and that also
        // suppresses the prediction below.
        var clearingBalance = clearing is null ? (decimal?)null : await ClearingBalanceAsync(clearing.Id);
        var codes = await AccountCodesAsync(new[] { batch.RoundingAccountId, batch.ReconciliationAccountId });

        // For drafts, PredictedClearing is the current clearing balance plus the batch's
        // ClearingAmount. For example, a balance of 1,000.00 and a ClearingAmount of -250.00 give
        // 750.00. Each issue message receives the line's account code as an argument.
        return new OpeningBalanceBatchDetailDto
        {
            Batch = ToDto(batch, codes, batch.Lines.Count, batch.Lines.Count(x => x.Issue is not null)),
            RoundingTolerance = await RoundingToleranceAsync(),
            CanPost = batch.Status == OpeningBalanceBatchStatus.Draft && issues.Count == 0,
            ClearingBalance = clearingBalance,
            PredictedClearing = batch.Status == OpeningBalanceBatchStatus.Draft && clearingBalance.HasValue
                ? clearingBalance + batch.ClearingAmount
                : null,
            Issues = issues,
            Lines = batch.Lines.OrderBy(x => x.LineNumber).Select(x => new OpeningBalanceBatchLineDto
            {
                LineNumber = x.LineNumber,
                Kind = x.Kind,
                AccountCode = x.AccountCode,
                AccountName = x.AccountName,
                AccountId = x.AccountId,
                Debit = x.Debit,
                Credit = x.Credit,
                PartyType = x.PartyType,
                PartyId = x.PartyId,
                BranchId = x.BranchId,
                Notes = x.Notes,
                Issue = x.Issue is null ? null : Localizer["OpeningBalanceBatch:Issue:" + x.Issue, x.AccountCode].Value
            }).ToList()
        };
    }

    private async Task<OpeningBalanceBatchDto> ToDtoAsync(OpeningBalanceBatchEntity batch)
    {
        var codes = await AccountCodesAsync(new[] { batch.RoundingAccountId, batch.ReconciliationAccountId });
        return ToDto(batch, codes, batch.Lines.Count, batch.Lines.Count(x => x.Issue is not null));
    }

    /// <summary>
    /// An account code missing from the lookup maps to null rather than failing.
    /// </summary>
    private static OpeningBalanceBatchDto ToDto(OpeningBalanceBatchEntity x, IReadOnlyDictionary<Guid, string> codes, int lineCount, int issueCount)
    {
        return new OpeningBalanceBatchDto
        {
            Id = x.Id,
            Kind = x.Kind,
            Status = x.Status,
            AsOfDate = x.AsOfDate,
            PostingDate = x.PostingDate,
            Description = x.Description,
            SourceFileName = x.SourceFileName,
            TotalDebit = x.TotalDebit,
            TotalCredit = x.TotalCredit,
            RoundingDifference = x.RoundingDifference,
            RoundingAccountId = x.RoundingAccountId,
            RoundingAccountCode = x.RoundingAccountId.HasValue && codes.TryGetValue(x.RoundingAccountId.Value, out var roundingCode)
                ? roundingCode
                : null,
            ClearingAmount = x.ClearingAmount,
            ExcludedPatientNet = x.ExcludedPatientNet,
            ClientPatientRemainder = x.ClientPatientRemainder,
            ClientPatientAdvance = x.ClientPatientAdvance,
            ClientPatientNet = x.ClientPatientNet,
            LedgerPatientReceivable = x.LedgerPatientReceivable,
            LedgerPatientCredit = x.LedgerPatientCredit,
            LedgerPatientNet = x.LedgerPatientNet,
            ReconciliationAccountId = x.ReconciliationAccountId,
            ReconciliationAccountCode = x.ReconciliationAccountId.HasValue && codes.TryGetValue(x.ReconciliationAccountId.Value, out var reconciliationCode)
                ? reconciliationCode
                : null,
            RequiresApproval = x.RequiresApproval,
            ApprovedAt = x.ApprovedAt,
            ApprovedBy = x.ApprovedBy,
            PostedReference = x.PostedReference,
            PostedAt = x.PostedAt,
            ReversalDate = x.ReversalDate,
            ReversalReason = x.ReversalReason,
            ReversedAt = x.ReversedAt,
            ReversedBy = x.ReversedBy,
            LineCount = lineCount,
            IssueCount = issueCount,
            CreationTime = x.CreationTime
        };
    }

    private async Task<Dictionary<Guid, string>> AccountCodesAsync(IEnumerable<Guid?> ids)
    {
        // Null ids and duplicates are dropped. An empty set returns without querying.
        var values = ids.Where(x => x.HasValue).Select(x => x.Value).Distinct().ToList();
        if (values.Count == 0)
        {
            return new Dictionary<Guid, string>();
        }

        var query = (await AccountRepository.GetQueryableAsync())
            .Where(a => values.Contains(a.Id));
        return (await AsyncExecuter.ToListAsync(query)).ToDictionary(a => a.Id, a => a.Code);
    }

    /// <summary>
    /// هوية الطرف من شجرة الحساب: طفل معرّفه مطابق لمعرّف الأب بالصورة المتوقعة
    /// (&lt;parent&gt;_&lt;id&gt;، أو &lt;id&gt; خام).
    /// </summary>
    private static (JournalPartyType Type, Guid Id)? DeriveParty(AccountEntity account, IReadOnlyDictionary<Guid, string> parentIdentifiers)
    {
        // A party can only be derived when the account has a parent whose identifier is in the
        // supplied map.
        if (account.ParentId is null || !parentIdentifiers.TryGetValue(account.ParentId.Value, out var parentIdentifier) || parentIdentifier is null)
        {
            return null;
        }

        // A parent with no leaf definition, or one whose party type is ChartOfAccounts, gives no
        // party.
        var leaf = PostingPartyLeaves.Find(parentIdentifier);
        if (leaf?.PartyType is null or JournalPartyType.ChartOfAccounts)
        {
            return null;
        }

        var identifier = account.Identifier ?? string.Empty;
        // The legacy form uses the whole identifier. Otherwise the identifier must start with the
        // parent identifier and an underscore, and the remainder is the candidate id.
        var suffix = leaf.LegacyBareIdentifier
            ? identifier
            : identifier.StartsWith(parentIdentifier + "_", StringComparison.Ordinal)
                ? identifier[(parentIdentifier.Length + 1)..]
                : null;
        // A round-trip check: the leaf rebuilds the identifier from the parent and the parsed
        // Guid, and it must equal the original exactly.
        return Guid.TryParse(suffix, out var partyId) && leaf.LeafIdentifier(parentIdentifier, partyId) == identifier
            ? (leaf.PartyType.Value, partyId)
            : null;
    }

    /// <summary>
    /// Identifiers are compared ordinally. Sub-ledger parents and the clearing role are excluded.
    /// </summary>
    private static HashSet<string> PickableRoleIdentifiers() => AccountRoleCatalog.Roles
        .Where(r => !r.IsSubLedgerParent && r.Identifier != "CutoverClearing")
        .Select(r => r.Identifier)
        .ToHashSet(StringComparer.Ordinal);

    // قفل العملية بحسب المستأجر والنوع
    private string KindLockKey(OpeningBalanceBatchKind kind) => $"OpeningBalanceBatch:{CurrentTenant.Id?.ToString("D") ?? "host"}:{kind}";

    /// <summary>
    /// The same batch always yields the same reference, which is what lets duplicate and
    /// existing-record detection work.
    /// </summary>
    private static string ReferenceOf(OpeningBalanceBatchEntity batch) => ReferenceOf(batch.Kind, batch.Id);

    /// <summary>
    /// المرجع الحتمي لقيد الدفعة بحسب نوعها.
    /// </summary>
    private static string ReferenceOf(OpeningBalanceBatchKind kind, Guid id) => kind switch
    {
        OpeningBalanceBatchKind.TrialBalance => OpeningBalanceBatchConsts.TrialBalanceReferenceOf(id),
        OpeningBalanceBatchKind.CutoverZero => OpeningBalanceBatchConsts.CutoverZeroReferenceOf(id),
        _ => OpeningBalanceBatchConsts.PatientReconciliationReferenceOf(id)
    };

    /// <summary>
    /// Any kind other than the first two maps to the reconciliation rule key, matching the default
    /// branch of ReferenceOf.
    /// </summary>
    private static string RuleKeyOf(OpeningBalanceBatchKind kind) => kind switch
    {
        OpeningBalanceBatchKind.TrialBalance => "OpeningBalanceBatch",
        OpeningBalanceBatchKind.CutoverZero => "CutoverZero",
        _ => "PatientReconciliation"
    };

    /// <summary>
    /// Reads the "code" metadata of the first error, or returns null when it is absent. The
    /// AlreadyPosted and AlreadyReversed checks depend on it.
    /// </summary>
    private static string ErrorCode<T>(ResultDto<T> result)
        => result.Errors?.FirstOrDefault()?.Metadata?.TryGetValue("code", out var code) == true
            ? code?.ToString()
            : null;

    private static string FirstError<T>(ResultDto<T> result) => result.Errors?.FirstOrDefault()?.Message ?? string.Empty;

    /// <summary>
    /// Uses the English name unless it is blank, then the Arabic name, then an empty string.
    /// </summary>
    private static string NameOf(AccountEntity account)
        => !string.IsNullOrWhiteSpace(account.EnglishName) ? account.EnglishName : account.ArabicName ?? string.Empty;

    /// <summary>
    /// For example, 1234.5 becomes "1,234.50" regardless of the server culture.
    /// </summary>
    private static string Money(decimal value) => value.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>
    /// For example, 2.345 gives 2.35 and -2.345 gives -2.35.
    /// </summary>
    private static decimal Piastre(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Blank input becomes null, and other input is trimmed and then cut. For example, "  abcd "
    /// with length 2 gives "ab".
    /// </summary>
    private static string Clip(string value, int length)
        => string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim().Length <= length ? value.Trim() : value.Trim().Substring(0, length);

    /// <summary>
    /// Localizes the key with its arguments and attaches the key as "code" metadata, so callers can
    /// recognize the failure by code.
    /// </summary>
    private ResultDto<T> Fail<T>(string key, params object[] args)
        => FR.Fail<T>(new Error(Localizer[key, args]).WithMetadata("code", key)).ToResultDto();
}
