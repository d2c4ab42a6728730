/*
 * A named account type keyed by an int the caller supplies; Create sets both directly.
 */
using Volo.Abp.Domain.Entities;

namespace RenneVel.GeneralLedger.AccountType;

public class AccountTypeEnumEntity : Entity<int>
{
    public string Name { get; private set; } = string.Empty;

    protected AccountTypeEnumEntity()
    {
    }

    public static AccountTypeEnumEntity Create(int id, string name) => new() { Id = id, Name = name };
}
