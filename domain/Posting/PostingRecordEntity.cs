/*
 * Records each posting, and each reversal, as its own row. Rows are made once by a factory and
 * have no mutators, and the type carries creation auditing only.
 */
using RenneVel.GeneralLedger.Journal;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenneVel.GeneralLedger.Posting;

/// <summary>The record of one posting (or of its reversal) under its reference: a reference is posted once.</summary>
public class PostingRecordEntity : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public string ReferenceId { get; private set; } = string.Empty;
    public string? OriginalReferenceId { get; private set; }
    public string RuleKey { get; private set; } = string.Empty;
    public DateTime PostingDate { get; private set; }
    public TransactionTypeEnum TransactionType { get; private set; }
    public string? Reason { get; private set; }

    protected PostingRecordEntity()
    {
    }

    /// <summary>
    /// An original record has no OriginalReferenceId and no reason.
    /// </summary>
    public static PostingRecordEntity CreateOriginal(Guid id, Guid? tenantId, string referenceId, string ruleKey,
        DateTime postingDate) => new PostingRecordEntity
    {
        Id = id,
        TenantId = tenantId,
        ReferenceId = referenceId,
        RuleKey = ruleKey,
        PostingDate = postingDate,
        TransactionType = TransactionTypeEnum.Posting
    };

    /// <summary>
    /// The reversal gets its own reference, derived from the original through
    /// PostingConsts.ReversalReferenceOf, and points back through OriginalReferenceId. It reuses
    /// the rule key and is dated at the reversal date rather than the original posting date. The
    /// tenant comes from the argument, not from the original.
    /// </summary>
    public static PostingRecordEntity CreateReversal(Guid id, Guid? tenantId, PostingRecordEntity original,
        DateTime reversalDate, string reason) => new PostingRecordEntity
    {
        Id = id,
        TenantId = tenantId,
        ReferenceId = PostingConsts.ReversalReferenceOf(original.ReferenceId),
        OriginalReferenceId = original.ReferenceId,
        RuleKey = original.RuleKey,
        PostingDate = reversalDate,
        TransactionType = TransactionTypeEnum.Reversal,
        Reason = reason
    };
}
