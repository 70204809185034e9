// Compile-only stand-in for HandyControl (not served): only the members that the clients call; it does nothing.
// The clients import these namespaces; 011 uses nothing in them yet.
namespace HandyControl.Tools
{
    internal static class ToolsNamespace
    {
    }
}

namespace HandyControl.Tools.Extension
{
    internal static class ExtensionNamespace
    {
    }
}
