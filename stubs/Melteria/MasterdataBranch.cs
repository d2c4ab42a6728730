// Stand-in for Melteria.Masterdata's branch service (outside code, not served): the branches this service
// knows are the signed-in local user's branch ("LocalUser:BranchId", as the sign-in stand-in uses it) and
// the head-office branch of the "GeneralLedger.HeadOfficeBranchId" setting.
using FluentResults;
using Melteria.Shared.Common;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Settings;

namespace Melteria.Masterdata.Branch;

public class BranchDto
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;
}

public interface IBranchAppService
{
    /// <summary>The known branches among the given ids; an unknown id is left out.</summary>
    Task<ResultDto<List<BranchDto>>> GetListByIdsAsync(List<Guid> ids);
}

[ExposeServices(typeof(IBranchAppService))]
public class ConfiguredBranchAppService(IConfiguration configuration, ISettingProvider settingProvider)
    : IBranchAppService, ITransientDependency
{
    public async Task<ResultDto<List<BranchDto>>> GetListByIdsAsync(List<Guid> ids)
    {
        var known = new List<BranchDto>();
        if (Guid.TryParse(configuration["LocalUser:BranchId"], out var userBranch))
            known.Add(new BranchDto { Id = userBranch, Name = "Local branch" });
        if (Guid.TryParse(await settingProvider.GetOrNullAsync("GeneralLedger.HeadOfficeBranchId"), out var headOffice)
            && headOffice != userBranch)
            known.Add(new BranchDto { Id = headOffice, Name = "Head office" });
        return Result.Ok(known.Where(b => ids.Contains(b.Id)).ToList()).ToResultDto();
    }
}
