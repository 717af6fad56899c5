// Stand-in for BepInEx's Harmony helper UnpatchSelf, which the NuGet Lib.Harmony package lacks: written from the plug-in's calls.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Removes every patch made under this Harmony instance's id; other owners' patches stay.
        public static void UnpatchSelf(this Harmony harmony)
        {
            if (harmony == null)
            {
                throw new ArgumentNullException(nameof(harmony));
            }
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
