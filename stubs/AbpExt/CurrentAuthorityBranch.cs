// Stand-in for AbpExt.BranchAuthority.Abstractions (outside code, not served): the branch that the
// signed-in user acts for, read from the user's "branch_id" claim. No branch directory is kept here,
// so the branch has no name.
using Volo.Abp.DependencyInjection;
using Volo.Abp.Security.Claims;

namespace AbpExt.BranchAuthority.Abstractions;

public interface ICurrentAuthorityBranch
{
    Guid? Id { get; }

    string? Name { get; }
}

public class CurrentAuthorityBranch(ICurrentPrincipalAccessor principalAccessor) : ICurrentAuthorityBranch, ITransientDependency
{
    public Guid? Id => Guid.TryParse(principalAccessor.Principal?.FindFirst("branch_id")?.Value, out var id) ? id : null;

    public string? Name => null;
}
