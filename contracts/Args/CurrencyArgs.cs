/*
 * Passes currency data for creation and updates. The create args inherit every update field and
 * add only the Id and an optional tenant.
 */
namespace RenneVel.GeneralLedger.Args.Currency;

public class UpdateCurrencyArgs
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public decimal ExchangeRate { get; set; }
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; }
    public int EntityVersion { get; set; }
}

public class CreateCurrencyArgs : UpdateCurrencyArgs
{
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
}
