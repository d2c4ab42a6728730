// Stand-in for Melteria.Shared's application and localization namespaces (outside code, not served).
// Files of src import them but call nothing from them; each holds a marker so that the import resolves.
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
