// Stand-in for Jotunn's ConfigurationManagerAttributes (a ConfigDescription tag): written from the plug-in's calls.
namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly;
        public bool IsAdvanced;
    }
}
