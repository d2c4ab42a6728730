/*
 * Maps ledger entities and list requests between the domain and API shapes, as extension methods
 * used by LedgerAppService.
 */
using RenneVel.GeneralLedger.Args.Ledger;

namespace RenneVel.GeneralLedger.Ledger;

public static class LedgerMapper
{
    public static LedgerDto ToLedgerDto(this LedgerEntity source)
    {
        // The nested Account and Journal parts are flattened into positional constructor
        // arguments, so this order must match the order of the LedgerDto constructor's parameters.
        return new LedgerDto(
            source.Id,
            source.Code,
            source.DebitBalance,
            source.CreditBalance,
            source.Account.AccountId,
            source.Account.Code,
            source.Account.ParentId,
            source.Account.ArabicName,
            source.Account.EnglishName,
            source.Account.DefaultType,
            source.Account.AccountType,
            source.Account.Currency,
            source.Account.Balance,
            source.Journal.JournalId,
            source.Journal.RequestDate,
            source.Journal.Debit,
            source.Journal.Credit
        );
    }

    /// <summary>
    /// The list filter's ids and inclusive-looking From/To bounds for both balances are copied one
    /// to one into the query args.
    /// </summary>
    public static LedgerCreateFilteredQueryArgs ToLedgerCreateFilteredQueryArgs(this LedgerGetListDto source)
        => new()
        {
            LedgerId = source.LedgerId,
            Code = source.Code,
            AccountId = source.AccountId,
            JournalId = source.JournalId,
            DebitBalanceFrom = source.DebitBalanceFrom,
            DebitBalanceTo = source.DebitBalanceTo,
            CreditBalanceFrom = source.CreditBalanceFrom,
            CreditBalanceTo = source.CreditBalanceTo
        };
}
