/*
 * Builds a cash/bank account DTO from an account entity by copying its identity, names, type
 * settings and balance field by field.
 */
using System;
using RenneVel.GeneralLedger.Account;

namespace RenneVel.GeneralLedger.CashBank;

/// <summary>
/// Extension method that maps an <see cref="AccountEntity"/> to a
/// <see cref="CashBankAccountDto"/>.
/// </summary>
public static class CashBankAccountMapper
{
    public static CashBankAccountDto ToCashBankAccountDto(this AccountEntity source)
    {
        // A null ParentId is mapped to Guid.Empty, so consumers of the DTO see Guid.Empty, not
        // null, for an account without a parent.
        return new CashBankAccountDto
        {
            Id = source.Id,
            Code = source.Code,
            ArabicName = source.ArabicName,
            EnglishName = source.EnglishName,
            ParentId = source.ParentId ?? Guid.Empty,
            AccountType = source.AccountType,
            DefaultType = source.DefaultType,
            Balance = source.Balance
        };
    }
}
