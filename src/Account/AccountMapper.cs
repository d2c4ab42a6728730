/*
 * Maps between account types by hand: an entity becomes an AccountDto, and a list request becomes
 * the manager's filter args.
 */
using RenneVel.GeneralLedger.Args.Account;

namespace RenneVel.GeneralLedger.Account;

public static class AccountMapper
{
    public static AccountDto ToAccountDto(this AccountEntity source)
    {
        return new AccountDto(
            source.Id,
            source.Code,
            source.ParentId,
            source.ArabicName,
            source.EnglishName,
            source.DefaultType,
            source.AccountType,
            source.Balance,
            source.Identifier,
            source.IsPostable,
            source.Depth);
    }

    /// <summary>
    /// Only the filter fields are copied, including the BalanceFrom and BalanceTo bounds. Sorting
    /// and paging are applied separately in GetListAsync.
    /// </summary>
    public static AccountCreateFilteredQueryArgs ToAccountCreateFilteredQueryArgs(this AccountGetListDto source)
    {
        return new AccountCreateFilteredQueryArgs
        {
            Code = source.Code,
            ParentId = source.ParentId,
            ArabicName = source.ArabicName,
            EnglishName = source.EnglishName,
            DefaultType = source.DefaultType,
            AccountType = source.AccountType,
            BalanceFrom = source.BalanceFrom,
            BalanceTo = source.BalanceTo
        };
    }
}
