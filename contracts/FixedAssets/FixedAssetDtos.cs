/*
 * Carries fixed-asset data to and from the application layer. It covers the asset read model for
 * both purchased and taken-on assets, the create, update and disposal inputs, list filters,
 * categories, monthly depreciation rows, the outcome of a depreciation run and an import report.
 * An import report holds the parsed rows, the issues found, and balance checks that set register,
 * imported and expected totals against an account balance. CanImport flags whether the import may
 * go ahead.
 */
using Volo.Abp.Application.Dtos;

namespace RenneVel.GeneralLedger.FixedAssets;

public class FixedAssetDto
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public Guid CategoryId { get; set; }
    public string? CategoryName { get; set; }
    public decimal Cost { get; set; }
    public decimal SalvageValue { get; set; }
    public DateTime AcquisitionDate { get; set; }
    public int UsefulLifeMonths { get; set; }
    public DepreciationMethodEnum DepreciationMethod { get; set; }
    public FixedAssetStatusEnum Status { get; set; }
    public decimal AccumulatedDepreciation { get; set; }
    public decimal NetBookValue { get; set; }
    /// <summary>
    /// Nullable here because a take-on asset has no acquisition journal, as the take-on args state.
    /// </summary>
    public Guid? AcquisitionJournalId { get; set; }
    public bool IsTakeOn { get; set; }
    public decimal OpeningAccumulatedDepreciation { get; set; }
    public DateTime? DepreciatedThroughDate { get; set; }
    public DateTime? DisposalDate { get; set; }
    public Guid? DisposalJournalId { get; set; }
    public decimal? AnnualRatePercent { get; set; }
    public DateTime? DepreciationStartDate { get; set; }
    public Guid? BranchId { get; set; }
}

public class CreateFixedAssetDto
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public Guid CategoryId { get; set; }
    public decimal Cost { get; set; }
    public decimal SalvageValue { get; set; }
    public DateTime AcquisitionDate { get; set; }
    public int UsefulLifeMonths { get; set; }
    public FixedAssetFundingSourceEnum FundingSource { get; set; }
    public Guid? CashBankAccountId { get; set; }
    /// <summary>
    /// Nullable on input, although FixedAssetDto always reports a method.
    /// </summary>
    public DepreciationMethodEnum? DepreciationMethod { get; set; }
    public decimal? AnnualRatePercent { get; set; }
    public DateTime? DepreciationStartDate { get; set; }
    public Guid? BranchId { get; set; }
}

/// <summary>
/// Combines the fields of UpdateFixedAssetDescriptiveArgs and
/// UpdateFixedAssetDepreciationSettingsArgs in one request. Code, cost, salvage value and dates
/// cannot be edited through it.
/// </summary>
public class UpdateFixedAssetDto
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public Guid CategoryId { get; set; }
    public DepreciationMethodEnum? DepreciationMethod { get; set; }
    public decimal? AnnualRatePercent { get; set; }
    public DateTime? DepreciationStartDate { get; set; }
    public Guid? BranchId { get; set; }
}

/// <summary>
/// ProceedsCashBankAccountId is nullable, so a disposal may be recorded without naming a proceeds
/// account.
/// </summary>
public class DisposeFixedAssetDto
{
    public DateTime DisposalDate { get; set; }
    public decimal ProceedsAmount { get; set; }
    public Guid? ProceedsCashBankAccountId { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// Pages without sorting, as PagedResultRequestDto has no sorting field. SearchTerm is a free-text
/// criterion alongside the exact filters.
/// </summary>
public class FixedAssetGetListDto : PagedResultRequestDto
{
    public Guid? CategoryId { get; set; }
    public FixedAssetStatusEnum? Status { get; set; }
    public Guid? BranchId { get; set; }
    public string? SearchTerm { get; set; }
}

public class FixedAssetCategoryDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// The category's default useful life, counted in months like the asset's UsefulLifeMonths.
    /// </summary>
    public int DefaultUsefulLifeMonths { get; set; }
}

public class CreateFixedAssetCategoryDto
{
    public string Name { get; set; } = string.Empty;
    public int DefaultUsefulLifeMonths { get; set; }
}

public class UpdateFixedAssetCategoryDto
{
    public string Name { get; set; } = string.Empty;
    public int DefaultUsefulLifeMonths { get; set; }
}

/// <summary>
/// The category filter supports sorting, unlike the asset filter.
/// </summary>
public class FixedAssetCategoryGetListDto : PagedAndSortedResultRequestDto
{
    public string? Name { get; set; }
}

public class FixedAssetDepreciationDto
{
    public Guid Id { get; set; }
    public Guid FixedAssetId { get; set; }
    public int Year { get; set; }
    public int Month { get; set; }
    public DateTime PeriodDate { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Nullable here, though CreateFixedAssetDepreciationArgs requires both a journal and a posted
    /// date.
    /// </summary>
    public Guid? JournalId { get; set; }
    public DateTime? PostedDate { get; set; }
}

public class FixedAssetDepreciationGetListDto : PagedAndSortedResultRequestDto
{
    public Guid? FixedAssetId { get; set; }
    public int? Year { get; set; }
    public int? Month { get; set; }
    /// <summary>
    /// PostedFrom and PostedTo bound the posted date as a range.
    /// </summary>
    public DateTime? PostedFrom { get; set; }
    public DateTime? PostedTo { get; set; }
}

/// <summary>
/// Summarises one run up to AsOf: how many assets were processed or failed, how many were skipped
/// for declining balance, and how many periods were posted for what total.
/// </summary>
public class RunDepreciationResultDto
{
    public DateTime AsOf { get; set; }
    public int AssetsProcessed { get; set; }
    public int PeriodsPosted { get; set; }
    public decimal TotalAmountPosted { get; set; }
    public int AssetsSkippedForDecliningBalance { get; set; }
    public int AssetsFailed { get; set; }
}

public class FixedAssetImportReportDto
{
    public int RowsRead { get; set; }
    public int NewPurchases { get; set; }
    public int TakeOns { get; set; }
    public decimal TotalCost { get; set; }
    public decimal TotalOpeningAccumulatedDepreciation { get; set; }
    public bool CanImport { get; set; }
    public List<FixedAssetImportRowDto> Rows { get; set; } = new();
    public List<FixedAssetImportIssueDto> Issues { get; set; } = new();
    public List<FixedAssetBalanceCheckDto> BalanceChecks { get; set; } = new();
}

public class FixedAssetImportRowDto
{
    public int RowNumber { get; set; }
    /// <summary>
    /// Kind, the dates, the funding source and the method are nullable, so a row can be listed with
    /// any of them unset.
    /// </summary>
    public FixedAssetImportKindEnum? Kind { get; set; }
    public string? Code { get; set; }
    public string? Name { get; set; }
    public string? CategoryName { get; set; }
    public decimal Cost { get; set; }
    public decimal SalvageValue { get; set; }
    public DateTime? AcquisitionDate { get; set; }
    public int UsefulLifeMonths { get; set; }
    public decimal OpeningAccumulatedDepreciation { get; set; }
    public DateTime? DepreciatedThroughDate { get; set; }
    public FixedAssetFundingSourceEnum? FundingSource { get; set; }
    public string? CashBankAccountCode { get; set; }
    public decimal NetBookValue { get; set; }
    public DepreciationMethodEnum? DepreciationMethod { get; set; }
    public decimal? AnnualRatePercent { get; set; }
    public DateTime? DepreciationStartDate { get; set; }
    public Guid? BranchId { get; set; }
}

public class FixedAssetImportIssueDto
{
    /// <summary>
    /// Nullable, so an issue need not belong to one row; CoaImportIssueDto, by contrast, always has
    /// a row number.
    /// </summary>
    public int? RowNumber { get; set; }
    public string? Code { get; set; }
    public FixedAssetImportSeverityEnum Severity { get; set; }
    public string Message { get; set; } = string.Empty;
}

public class FixedAssetBalanceCheckDto
{
    public string AccountCode { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    /// <summary>
    /// True when the check concerns an accumulated depreciation account.
    /// </summary>
    public bool IsAccumulatedDepreciation { get; set; }
    public decimal RegisterTotal { get; set; }
    public decimal ImportedTotal { get; set; }
    public decimal ExpectedTotal { get; set; }
    public decimal AccountBalance { get; set; }
    public decimal Difference { get; set; }
}
