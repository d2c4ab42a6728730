/*
 * Registers the service's permissions under one group, building each name from
 * GeneralLedgerPermissions.All.
 */
using Volo.Abp.Authorization.Permissions;

namespace RenneVel.GeneralLedger.Permissions;

public class GeneralLedgerPermissionDefinitionProvider : PermissionDefinitionProvider
{
    public override void Define(IPermissionDefinitionContext context)
    {
        var group = context.AddGroup(GeneralLedgerPermissions.GroupName);
        var defined = new Dictionary<string, PermissionDefinition>();
        foreach (var (parent, children) in GeneralLedgerPermissions.All)
        {
            var name = GeneralLedgerPermissions.GroupName + "." + parent;
            // Dropping the last segment finds the parent. "GeneralLedger.OpeningBalances.Batches"
            // nests under "GeneralLedger.OpeningBalances" when that name was defined earlier in
            // the loop. "GeneralLedger.CashBank" yields "GeneralLedger", which is never in the
            // map, so it becomes a top-level permission.
            var parentName = name[..name.LastIndexOf('.')];
            var definition = defined.TryGetValue(parentName, out var parentDefinition)
                ? parentDefinition.AddChild(name)
                : group.AddPermission(name);
            defined[name] = definition;
            foreach (var child in children)
            {
                definition.AddChild(name + "." + child);
            }
        }
    }
}
