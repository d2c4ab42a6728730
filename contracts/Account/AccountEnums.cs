namespace RenneVel.GeneralLedger;

// The aliases are other names under which the services refer to the same member.

public enum AccountTypeEnum
{
    Asset = 1,
    Liability = 2,
    Equity = 3,
    Revenue = 4,
    Expense = 5,
    Assets = Asset,
    Expenses = Expense
}

/// <summary>The account's nature: the side on which its balance grows.</summary>
public enum AccountDefaultTypeEnum
{
    Debit = 1,
    Credit = 2,
    Cash = Debit,
    Income = Credit
}
