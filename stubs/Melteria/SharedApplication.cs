// Stand-in for Melteria.Shared's application namespace (outside code, not served). Files of src
// import the namespace but call nothing from it; it holds this marker so that the import resolves.
namespace Melteria.Shared.Application;

public static class SharedApplicationNamespace
{
}
