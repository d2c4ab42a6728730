/*
 * Data contracts for ledger rows and the ledger app service. LedgerDto flattens one row together
 * with fields of its account, prefixed Account, and of its journal, prefixed Journal.
 * CreateLedgerDto carries the same kinds of data under unprefixed names, and LedgerGetListDto
 * filters the list by ids, code and balance ranges.
 */
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenneVel.GeneralLedger.Ledger;

/// <summary>
/// AccountParentId and the names are nullable, while AccountDefaultType, AccountAccountType and
/// AccountBalance are value types that are always present.
/// </summary>
public record LedgerDto(
    Guid Id,
    string? Code,
    decimal DebitBalance,
    decimal CreditBalance,
    Guid AccountId,
    string? AccountCode,
    Guid? AccountParentId,
    string? AccountArabicName,
    string? AccountEnglishName,
    AccountDefaultTypeEnum AccountDefaultType,
    AccountTypeEnum AccountAccountType,
    string? Currency,
    decimal AccountBalance,
    Guid JournalId,
    DateTime JournalRequestDate,
    decimal JournalDebit,
    decimal JournalCredit);

public class CreateLedgerDto
{
    public string? Code { get; set; }
    public Guid AccountId { get; set; }
    public string? AccountCode { get; set; }
    public Guid? ParentId { get; set; }
    public string? ArabicName { get; set; }
    public string? EnglishName { get; set; }
    public AccountDefaultTypeEnum DefaultType { get; set; }
    public AccountTypeEnum AccountType { get; set; }
    public string? Currency { get; set; }
    public decimal Balance { get; set; }
    public Guid JournalId { get; set; }
    public DateTime RequestDate { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public decimal DebitBalance { get; set; }
    public decimal CreditBalance { get; set; }
}

/// <summary>
/// Each balance is bounded by a From/To pair of nullable decimals. LedgerId, AccountId and
/// JournalId are separate optional id filters.
/// </summary>
public class LedgerGetListDto : PagedAndSortedResultRequestDto
{
    public Guid? LedgerId { get; set; }
    public string? Code { get; set; }
    public Guid? AccountId { get; set; }
    public Guid? JournalId { get; set; }
    public decimal? DebitBalanceFrom { get; set; }
    public decimal? DebitBalanceTo { get; set; }
    public decimal? CreditBalanceFrom { get; set; }
    public decimal? CreditBalanceTo { get; set; }
}

public interface ILedgerAppService : IApplicationService
{
    Task<ResultDto<LedgerDto>> GetAsync(Guid id);

    Task<ResultDto<PagedResultDto<LedgerDto>>> GetListAsync(LedgerGetListDto input);

    Task<ResultDto<LedgerDto>> CreateAsync(CreateLedgerDto input);
}
