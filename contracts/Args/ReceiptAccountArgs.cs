namespace RenneVel.GeneralLedger.Args.ReceiptAccount;

public class CreateReceiptAccountArgs
{
    public Guid Id { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public Guid AccountId { get; set; }
}

/// <summary>Fields left null keep the receipt account's current value.</summary>
public class UpdateReceiptAccountArgs
{
    public string? DisplayName { get; set; }
    public Guid? AccountId { get; set; }
    public bool? IsActive { get; set; }
}
