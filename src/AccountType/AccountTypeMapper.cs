/*
 * Maps an account type entity to its DTO by copying its id and name.
 */
using RenneVel.GeneralLedger.AccountType;

namespace RenneVel.GeneralLedger.AccountType
{
    public static class AccountTypeMapper
    {
        public static AccountTypeDto ToAccountTypeDto(this AccountTypeEnumEntity source)
        {
            return new AccountTypeDto(source.Id, source.Name);
        }
    }
}
