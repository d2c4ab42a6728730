using Melteria.Shared.Common;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace RenneVel.GeneralLedger.ChartOfAccountsImport;

/// <summary>Warnings inform; errors refuse a row; a blocking issue refuses the whole file.</summary>
public enum CoaIssueSeverityEnum
{
    Warning = 1,
    Error,
    Blocking
}

/// <summary>A root code of the file and the account type (and, optionally, the nature) of its section.</summary>
public class CoaRootMappingInput
{
    public string Code { get; set; } = string.Empty;
    public AccountTypeEnum AccountType { get; set; }
    public AccountDefaultTypeEnum? DefaultType { get; set; }
}

/// <summary>The hierarchy an import builds: its roots, its contra codes and whether accounts the file leaves out are parked.</summary>
public class CoaImportInput
{
    public List<CoaRootMappingInput> Roots { get; set; } = [];
    public List<string> ContraCodes { get; set; } = [];
    public bool ParkUnmappedOldAccounts { get; set; }
}

public class CoaImportIssueDto
{
    public int RowNumber { get; set; }
    public string? Code { get; set; }
    public CoaIssueSeverityEnum Severity { get; set; }
    public string Message { get; set; } = string.Empty;
}

public class CoaRoleTargetDto
{
    public string? Identifier { get; set; }
    public string Code { get; set; } = string.Empty;
    public string? CurrentCode { get; set; }
    public bool Blocked { get; set; }
    public string? BlockedReason { get; set; }
}

public class CoaImportPreviewNodeDto
{
    public string Code { get; set; } = string.Empty;
    public string? PreviousCode { get; set; }
    public string? ParentCode { get; set; }
    public string? ArabicName { get; set; }
    public string? EnglishName { get; set; }
    public int Depth { get; set; }
    public bool IsPostable { get; set; }
    public AccountTypeEnum AccountType { get; set; }
    public AccountDefaultTypeEnum DefaultType { get; set; }
    public string? Identifier { get; set; }
    public bool ExistsAlready { get; set; }
    public bool Relocated { get; set; }
    public bool Changed { get; set; }
}

public class CoaRelocationDto
{
    public string? PreviousCode { get; set; }
    public string Code { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Identifier { get; set; }
}

public class CoaParkedAccountDto
{
    public string Code { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string Reason { get; set; } = string.Empty;
}

public class CoaImportReportDto
{
    public int RowsRead { get; set; }
    public int RowsAccepted { get; set; }
    public int RowsRejected { get; set; }
    public int RootCount { get; set; }
    public int LevelsRequired { get; set; }
    public int LevelsAllowed { get; set; }
    public int WillCreate { get; set; }
    public int WillUpdate { get; set; }
    public int WillKeep { get; set; }
    public int PostableWithChildren { get; set; }
    public int HeadingsWithoutChildren { get; set; }
    public int OpenParkedCount { get; set; }
    public bool CanImport { get; set; }
    public List<CoaImportIssueDto> Issues { get; set; } = [];
    public List<CoaRoleTargetDto> RoleTargets { get; set; } = [];
    public List<CoaImportPreviewNodeDto> Preview { get; set; } = [];
    public List<CoaRelocationDto> Relocations { get; set; } = [];
    public List<CoaParkedAccountDto> ParkedAccounts { get; set; } = [];
}

/// <summary>An existing account another module refers to, with the localized reason; ByCode when it is referred to by its code.</summary>
public class CoaReferencedAccount
{
    public Guid AccountId { get; set; }
    public string? Reason { get; set; }
    public bool ByCode { get; set; }
}

/// <summary>The chart of accounts as Excel workbooks: template, export, validation and import of a file, and closing parked accounts.</summary>
public interface IChartOfAccountsImportAppService : IApplicationService
{
    Task<ResultDto<CoaImportInput>> GetTemplateSetupAsync();

    Task<IRemoteStreamContent> DownloadTemplateAsync();

    Task<IRemoteStreamContent> DownloadExportAsync();

    Task<ResultDto<CoaImportReportDto>> ValidateAsync(IRemoteStreamContent file, string input);

    Task<ResultDto<CoaImportReportDto>> ImportAsync(IRemoteStreamContent file, string input);

    Task<ResultDto<int>> CloseParkedAccountsAsync();
}
