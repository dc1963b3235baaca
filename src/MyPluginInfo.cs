/*
 * Compile-time constants giving the plugin's unique ID, display name and version string.
 */
namespace SimpleSell;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID    = "SimpleSell";
    public const string PLUGIN_NAME    = "SimpleSell";
    public const string PLUGIN_VERSION = "0.1.12";
}
