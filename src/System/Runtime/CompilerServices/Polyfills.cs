/*
 * Declares the access-check attribute in its runtime namespace, the plugin identity constants, the
 * display-mode and scrap-location enums, and a shared FastBuyScope depth counter. The runtime
 * recognizes IgnoresAccessChecksToAttribute by name, so an assembly-level declaration can name
 * assemblies whose non-public members this one uses.
 */
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}

namespace SimpleSell
{
    public static class PluginInfo
    {
        public const string Guid = "local.simplesell";
        public const string Name = "SimpleSell";
        public const string Version = "0.1.44";
    }

    internal enum UpdateDisplayMode
    {
        Ship,
        Cruiser,
        Combined,
        Breakdown,
    }
}

namespace SimpleSell.Features
{
    internal static class FastBuyScope
    {
        internal static int Depth;
    }
}

namespace SimpleSell.Core
{
    internal enum ScrapLocation
    {
        Ship,
        Cruiser,
        Other,
    }
}
