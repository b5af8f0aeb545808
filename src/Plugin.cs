namespace ChestLink
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "com.chestlinkmod.valheim.chestlink";
        public const string PLUGIN_NAME = "ChestLink";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
