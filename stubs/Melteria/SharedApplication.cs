// Stand-in for Melteria.Shared's application and localization namespaces (outside code, not served).
// Files of src import them (and the domain and role-constant namespaces) but call nothing from them; each holds a marker so that the import resolves.
namespace Melteria.Shared.Application
{
    public static class SharedApplicationNamespace
    {
    }
}

namespace Melteria.Shared.Localization
{
    public static class SharedLocalizationNamespace
    {
    }
}

namespace Melteria.Shared.Domain.Shared
{
    public static class SharedDomainNamespace
    {
    }
}

namespace Melteria.Shared.Domain.Shared.Constants.Roles
{
    public static class SharedRolesNamespace
    {
    }
}
