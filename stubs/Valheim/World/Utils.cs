// Stand-in for Valheim's StringExtensionMethods and Utils: written from the plug-in's calls.
using UnityEngine;

public static class StringExtensionMethods
{
    // A deterministic 32-bit hash (FNV-1a over the UTF-16 code units), the same in every run.
    public static int GetStableHashCode(this string str)
    {
        // The game's hash is a different function, and it throws on null.
        unchecked
        {
            uint hash = 2166136261u;
            if (str != null)
            {
                foreach (char c in str)
                {
                    hash = (hash ^ (c & 0xffu)) * 16777619u;
                    hash = (hash ^ (uint)(c >> 8)) * 16777619u;
                }
            }
            return (int)hash;
        }
    }
}

public static class Utils
{
    // The prefab name of an object: its name without the "(Clone)" that instantiating adds.
    public static string GetPrefabName(GameObject gameObject)
    {
        return GetPrefabName(gameObject != null ? gameObject.name : string.Empty);
    }

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone).TrimEnd() : name;
    }
}
