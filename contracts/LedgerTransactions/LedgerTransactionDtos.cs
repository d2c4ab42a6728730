/*
 * Contracts for listing journal entries as ledger transactions. The list input adds reference,
 * branch, account, type, status and order filters, plus two date ranges, to ABP's paging and
 * sorting, and the service returns a paged list of LedgerTransactionDto.
 */
using Melteria.Shared.Common;
using RenneVel.GeneralLedger.Journal;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace RenneVel.GeneralLedger.LedgerTransactions;

/// <summary>A journal entry as the ledger-transactions list shows it, with its account's code and name.</summary>
public class LedgerTransactionDto
{
    public Guid Id { get; set; }
    public DateTime RequestDate { get; set; }
    public DateTime CreationTime { get; set; }
    public Guid AccountId { get; set; }
    public string? AccountCode { get; set; }
    public string? AccountName { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public EntryTypeEnum EntryType { get; set; }
    public TransactionTypeEnum TransactionType { get; set; }
    public JournalStatusEnum Status { get; set; }
    public string? ReferenceId { get; set; }
    public string? Notes { get; set; }
    public Guid? OrderId { get; set; }
}

/// <summary>
/// Request_FromDate/Request_ToDate bound RequestDate, and CreationTime_FromDate/CreationTime_ToDate
/// bound CreationTime, so one list can be filtered on both dates at once.
/// </summary>
public class LedgerTransactionGetListDto : PagedAndSortedResultRequestDto
{
    public string? ReferenceId { get; set; }
    public Guid? BranchId { get; set; }
    public Guid? AccountId { get; set; }
    public TransactionTypeEnum? TransactionType { get; set; }
    public JournalStatusEnum? Status { get; set; }
    public Guid? OrderId { get; set; }
    public DateTime? Request_FromDate { get; set; }
    public DateTime? Request_ToDate { get; set; }
    public DateTime? CreationTime_FromDate { get; set; }
    public DateTime? CreationTime_ToDate { get; set; }
}

public interface ILedgerTransactionAppService : IApplicationService
{
    Task<ResultDto<PagedResultDto<LedgerTransactionDto>>> GetListAsync(LedgerTransactionGetListDto input);
}
