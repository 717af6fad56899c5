/*
 * SocketRef carries one socket's owner, index, position, facing, role and accepted items outside
 * SocketPreview. A Harmony postfix on Player.Awake adds one SocketPreview to each player lacking
 * one.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RalroNix
{
    internal class SocketRef
    {
        public Piece Owner;
        public int Index;
        public Vector3 Center;
        public Vector3 Normal;
        public bool IsOutput;
        public HashSet<string> Items;
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class PlayerAwakePatch
    {
        internal static void Postfix(Player __instance)
        {
            if (__instance.GetComponent<SocketPreview>() == null)
            {
                __instance.gameObject.AddComponent<SocketPreview>();
            }
        }
    }
}
