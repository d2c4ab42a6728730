using Melteria.Shared.Common;
using RenneVel.GeneralLedger.Journal;
using Volo.Abp.Application.Services;

namespace RenneVel.GeneralLedger.Posting;

/// <summary>One leg of a posting: an account, or a role (with a party where the role keeps a sub-ledger).</summary>
public class PostingLineDto
{
    public Guid? AccountId { get; set; }
    public string? RoleIdentifier { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public string? Notes { get; set; }
    public Guid? BranchId { get; set; }
    public JournalPartyType? PartyType { get; set; }
    public Guid? PartyId { get; set; }
    public string? PartyName { get; set; }
    public DateTime? ServiceMonth { get; set; }
    public bool UseHeadOfficeBranch { get; set; }
    public bool KeepDimensions { get; set; }
}

public class PostingRequestDto
{
    public string ReferenceId { get; set; } = string.Empty;
    public string RuleKey { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public EntryTypeEnum EntryType { get; set; }
    public Guid? BranchId { get; set; }
    public List<PostingLineDto> Lines { get; set; } = new();
}

public class ReversePostingRequestDto
{
    public string ReferenceId { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public string Reason { get; set; } = string.Empty;
    public bool KeepDimensions { get; set; }
}

/// <summary>
/// Writes a balanced posting atomically under its reference, once; reverses it once with mirror legs.
/// </summary>
public interface IPostingService : IApplicationService
{
    Task<ResultDto<List<JournalDto>>> PostAsync(PostingRequestDto input);

    Task<ResultDto<List<JournalDto>>> ReverseAsync(ReversePostingRequestDto input);

    Task<ResultDto<List<JournalDto>>> GetByReferenceAsync(string referenceId);
}

/// <summary>How posting references are turned into the references of their records and journals.</summary>
public static class PostingConsts
{
    /// <summary>The prefix of a reversal's reference; posting requests may not use it.</summary>
    public const string ReversalPrefix = "REV:";

    public const string JournalPrefix = "PST:";

    public static string ReversalReferenceOf(string referenceId) => ReversalPrefix + referenceId;

    public static string JournalReferenceOf(string referenceId) => JournalPrefix + referenceId;
}
