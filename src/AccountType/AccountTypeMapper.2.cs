/*
 * Copies an account type entity's id and name into its DTO.
 */
namespace RenneVel.GeneralLedger.AccountType;

public static class AccountTypeMapper
{
    public static AccountTypeDto ToAccountTypeDto(this AccountTypeEnumEntity source) =>
        new AccountTypeDto(source.Id, source.Name);
}
