/*
 * Extension methods that copy fields one-to-one between account layers: ToAccountDto turns an
 * AccountEntity into each AccountDto the service returns, and ToAccountCreateFilteredQueryArgs
 * turns the list request's filters, including the BalanceFrom and BalanceTo range, into the
 * arguments AccountManager uses to build the filtered query.
 */
using RenneVel.GeneralLedger.Args.Account;

namespace RenneVel.GeneralLedger.Account;

public static class AccountMapper
{
    public static AccountDto ToAccountDto(this AccountEntity source) =>
        new AccountDto(
            source.Id,
            source.Code,
            source.ParentId,
            source.ArabicName,
            source.EnglishName,
            source.DefaultType,
            source.AccountType,
            source.Balance,
            source.Identifier
        );

    public static AccountCreateFilteredQueryArgs ToAccountCreateFilteredQueryArgs(this AccountGetListDto source) =>
        new AccountCreateFilteredQueryArgs()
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
