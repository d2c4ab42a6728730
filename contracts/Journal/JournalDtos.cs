/*
 * Data contracts for journal entries and manual journals. JournalDto is the read shape,
 * CreateJournalDto the write shape and JournalGetListDto the list filter, all used by
 * IJournalAppService. ManualJournalInput and its lines feed IManualJournalAppService, which also
 * returns the accounts that can be posted to as PostableAccountDto.
 */
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenneVel.GeneralLedger.Journal;

/// <summary>
/// The last four parameters default to null, so positional construction may stop after UserShiftId;
/// here the amounts are non-nullable, while CreateJournalDto holds them as nullable.
/// </summary>
public record JournalDto(
    Guid Id,
    Guid AccountId,
    DateTime RequestDate,
    decimal Debit,
    decimal Credit,
    decimal ForeignCurrencyDebit,
    decimal ForeignCurrencyCredit,
    string? Notes,
    string? ReferenceId,
    decimal? ExchangeRate,
    Guid? OrderId,
    Guid? OriginalJournalId,
    TransactionTypeEnum TransactionType,
    EntryTypeEnum EntryType,
    JournalStatusEnum Status,
    Guid? UserShiftId,
    Guid? BranchId = null,
    JournalPartyType? PartyType = null,
    Guid? PartyId = null,
    DateTime? ServiceMonth = null);

/// <summary>
/// TransactionType and Status are non-nullable enums whose members start at 1, so a DTO left unset
/// carries 0, a value with no name. EntryType left unset is EntryTypeEnum.None. The debit and
/// credit amounts, in both currencies, are nullable.
/// </summary>
public class CreateJournalDto
{
    public Guid AccountId { get; set; }
    public DateTime RequestDate { get; set; }
    public decimal? Debit { get; set; }
    public decimal? Credit { get; set; }
    public decimal? ForeignCurrencyDebit { get; set; }
    public decimal? ForeignCurrencyCredit { get; set; }
    public string? Notes { get; set; }
    public string? ReferenceId { get; set; }
    public decimal? ExchangeRate { get; set; }
    public Guid? OrderId { get; set; }
    public Guid? OriginalJournalId { get; set; }
    public TransactionTypeEnum TransactionType { get; set; }
    public EntryTypeEnum EntryType { get; set; }
    public JournalStatusEnum Status { get; set; }
    public Guid? UserShiftId { get; set; }
    public Guid? BranchId { get; set; }
    public JournalPartyType? PartyType { get; set; }
    public Guid? PartyId { get; set; }
    public DateTime? ServiceMonth { get; set; }

    /// <summary>Trusted callers set this to keep the dimensions they stamped themselves.</summary>
    public bool KeepDimensions { get; set; }

    /// <summary>The leg must carry its own branch; the head-office fallback refuses it.</summary>
    public bool RequireBranch { get; set; }

    /// <summary>The leg is meant to fall back to the head-office branch (no warning is logged).</summary>
    public bool UseHeadOfficeBranch { get; set; }
}

/// <summary>
/// The From/To fields come in pairs bounding one value each; ReferenceIdContains and
/// ReferenceIdEquals are separate fields for partial and exact matching on the same reference.
/// </summary>
public class JournalGetListDto : PagedAndSortedResultRequestDto
{
    public Guid? AccountId { get; set; }
    public DateTime? RequestDateFrom { get; set; }
    public DateTime? RequestDateTo { get; set; }
    public decimal? DebitFrom { get; set; }
    public decimal? DebitTo { get; set; }
    public decimal? CreditFrom { get; set; }
    public decimal? CreditTo { get; set; }
    public string? ReferenceIdContains { get; set; }
    public string? ReferenceIdEquals { get; set; }
    public Guid? OrderId { get; set; }
    public decimal? ExchangeRateFrom { get; set; }
    public decimal? ExchangeRateTo { get; set; }
    public JournalStatusEnum? Status { get; set; }
    public EntryTypeEnum? EntryType { get; set; }
    public TransactionTypeEnum? TransactionType { get; set; }
}

public interface IJournalAppService : IApplicationService
{
    Task<ResultDto<JournalDto>> GetAsync(Guid id);

    Task<ResultDto<PagedResultDto<JournalDto>>> GetListAsync(JournalGetListDto input);

    /// <summary>
    /// Takes a list of entries and returns a list of JournalDto inside a single ResultDto.
    /// </summary>
    Task<ResultDto<List<JournalDto>>> CreateAsync(List<CreateJournalDto> input);
}

public class ManualJournalLineInput
{
    public Guid AccountId { get; set; }
    public decimal? Debit { get; set; }
    public decimal? Credit { get; set; }
    public string? Notes { get; set; }
    public Guid? BranchId { get; set; }
}

public class ManualJournalInput
{
    public DateTime RequestDate { get; set; }
    public string? ReferenceId { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Lines starts as an empty list, so it is non-null unless it is set to null.
    /// </summary>
    public List<ManualJournalLineInput> Lines { get; set; } = new();
}

public class PostableAccountDto
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string EnglishName { get; set; } = string.Empty;
    public string ArabicName { get; set; } = string.Empty;
    public AccountTypeEnum AccountType { get; set; }
    public AccountDefaultTypeEnum DefaultType { get; set; }
}

public interface IManualJournalAppService : IApplicationService
{
    Task<ResultDto> PostAsync(ManualJournalInput input);

    Task<ResultDto<List<PostableAccountDto>>> GetPostableAccountsAsync();

    /// <summary>
    /// filter may be null, and maxResults is a plain int with no default.
    /// </summary>
    Task<ResultDto<List<PostableAccountDto>>> SearchPostableAccountsAsync(string? filter, int maxResults);
}
