// Stand-in for BepInEx's BaseUnityPlugin: written from the plug-in's calls.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    // Config and Logger are made in the constructor, because AddComponent calls Awake right after it.
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            string guid = info?.GUID ?? GetType().FullName;
            string name = info?.Name ?? GetType().Name;
            Logger = Logging.Logger.CreateLogSource(name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), true);
        }
    }
}
