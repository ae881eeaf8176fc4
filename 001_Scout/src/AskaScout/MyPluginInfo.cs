/*
 * Compile-time plugin identity; the name also names the default export folder.
 */
namespace AskaScout;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "Scout";
    public const string PLUGIN_NAME = "Scout";
    public const string PLUGIN_VERSION = "1.1.1";
}
