using BepInEx.Configuration;
using Jotunn.Configs;

namespace RalroNix
{
    // Every mod setting is bound here. Synced settings are admin only, so a server's value is used by
    // every player on that server.
    internal static class Cfg
    {
        /// <summary>
        /// Must be assigned before any Bind call, since both overloads end up calling File.Bind.
        /// </summary>
        internal static ConfigFile File;

        internal static ConfigEntry<T> Bind<T>(
            string section, string key, T value, string description, bool synced = false, bool advanced = false)
        {
            // Wraps the plain text in a ConfigDescription with no value range, then takes the
            // overload below.
            return Bind(section, key, value, new ConfigDescription(description), synced, advanced);
        }

        internal static ConfigEntry<T> Bind<T>(
            string section, string key, T value, ConfigDescription description, bool synced = false, bool advanced = false)
        {
            // Synced settings are marked admin only, so the server's value is the one every player
            // uses.
            var attributes = new ConfigurationManagerAttributes { IsAdminOnly = synced, IsAdvanced = advanced };
            // The note is added only for synced settings, so each synced entry's description says
            // the server's value applies.
            string note = synced ? " Set by the server: on a server, every player uses the server's value." : string.Empty;
            // The new description keeps the caller's acceptable values and adds the attributes, so
            // a range given by the caller still applies.
            return File.Bind(section, key, value,
                new ConfigDescription(description.Description + note, description.AcceptableValues, attributes));
        }
    }
}
