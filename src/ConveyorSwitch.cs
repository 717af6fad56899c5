/*
 * Keeps an on/off flag and a status code in each conveyor's networked ZDO, turns status codes into
 * player text, and flips the flag for one conveyor or for every conveyor linked by pipes. IsOn
 * reads a missing flag as on, while the SetCreator postfix stores 0 on conveyors created while
 * StartOff is true, so those start stopped. Both toggles claim ownership of each ZDO before
 * writing it. ConveyorIcons draws its gear and power sprites in code and caches them.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RalroNix
{
    internal static class ConveyorSwitch
    {
        internal static readonly int Key = StringExtensionMethods.GetStableHashCode("drarovio_conv_on");
        internal static readonly int StatusKey = StringExtensionMethods.GetStableHashCode("drarovio_conv_status");
        internal static bool StartOff = true;

        // The conveyor status explains why a conveyor is not moving
        internal const int StatusUnknown = 0, StatusMoving = 1, StatusSourceEmpty = 2, StatusNoMatch = 3,
            StatusDestinationFull = 4, StatusDestinationRejects = 5, StatusNoInputPipe = 6, StatusNoOutputPipe = 7,
            StatusNoBoxes = 8;

        internal static int StatusOf(ZDO zdo)
        {
            // A null ZDO, or one that never had a status written, reads as StatusUnknown (0),
            // which StatusText shows as starting up.
            return zdo == null ? StatusUnknown : zdo.GetInt(StatusKey, StatusUnknown);
        }

        internal static string StatusText(int status)
        {
            switch (status)
            {
                case StatusMoving: return "Moving items";
                case StatusSourceEmpty: return "Waiting: nothing to take from the source";
                case StatusNoMatch: return "Waiting: no item matches the filter or its limits";
                case StatusDestinationFull: return "Blocked: the destination is full";
                case StatusDestinationRejects: return "Blocked: the destination does not accept these items";
                case StatusNoInputPipe: return "No pipe on the input";
                case StatusNoOutputPipe: return "No pipe on the output";
                case StatusNoBoxes: return "Pipes do not reach a readable box";
                default: return "Starting up";
            }
        }

        // conveyors run unless switched off.
        internal static bool IsOn(ZDO zdo)
        {
            // Only a stored 0 means off: the default of 1 makes a conveyor with no stored flag
            // count as on, and a null ZDO counts as on too.
            return zdo == null || zdo.GetInt(Key, 1) != 0;
        }

        internal static bool IsOn(Piece piece)
        {
            ZNetView view = piece != null ? piece.GetComponent<ZNetView>() : null;
            return view == null || !view.IsValid() || IsOn(view.GetZDO());
        }

        // Switches every conveyor connected through pipes, splitters and combiners
        // to the opposite of the first one's state.
        internal static void ToggleCircuit(Piece start)
        {
            ZNetView first = start != null ? start.GetComponent<ZNetView>() : null;
            if (first == null || !first.IsValid() || ZNetScene.instance == null || ZDOMan.instance == null) return;
            // The target state is decided once from the first conveyor, so a circuit with mixed
            // states ends up uniform: if the first is on, every conveyor found is switched off.
            bool on = !IsOn(first.GetZDO());
            int conveyor = StringExtensionMethods.GetStableHashCode(Conveyor.PieceName);
            int splitter = StringExtensionMethods.GetStableHashCode(Conveyor.SplitterName);
            int combiner = StringExtensionMethods.GetStableHashCode(Conveyor.CombinerName);

            ZDOID firstId = first.GetZDO().m_uid;
            HashSet<ZDOID> seen = new HashSet<ZDOID> { firstId };
            Queue<ZDOID> todo = new Queue<ZDOID>();
            List<ZDOID> convs = new List<ZDOID> { firstId };
            todo.Enqueue(firstId);
            while (todo.Count > 0)
            {
                ZDOID id = todo.Dequeue();
                // Each dequeued node scans the whole pipe list and follows pipes in both
                // directions, so the cost grows with nodes times pipes.
                foreach (Pipe p in PipeTool.Pipes)
                {
                    ZDOID other;
                    if (p.OutId.Equals(id)) other = p.InId;
                    else if (p.InId.Equals(id)) other = p.OutId;
                    else continue;
                    // Any endpoint is marked seen, but only conveyors, splitters and combiners are
                    // expanded; other pieces, and ids whose ZDO is not found (prefab 0), end the
                    // walk there.
                    if (!seen.Add(other)) continue;
                    ZDO z = ZDOMan.instance.GetZDO(other);
                    int prefab = z != null ? z.GetPrefab() : 0;
                    if (prefab == conveyor) { convs.Add(other); todo.Enqueue(other); }
                    else if (prefab == splitter || prefab == combiner) todo.Enqueue(other);
                }
            }

            int done = 0;
            foreach (ZDOID id in convs)
            {
                // Only conveyors with a live instance in the scene are switched and counted; ones
                // found in the graph but not loaded keep their old flag.
                GameObject go = ZNetScene.instance.FindInstance(id);
                ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid()) continue;
                view.ClaimOwnership();
                view.GetZDO().Set(Key, on ? 1 : 0);
                done++;
            }
            // Reports the count actually switched, e.g. 3 found with 1 not loaded gives "2
            // conveyors turned off".
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    done + " conveyor" + (done == 1 ? "" : "s") + " turned " + (on ? "on" : "off"));
        }

        internal static void Toggle(Piece piece)
        {
            ZNetView view = piece != null ? piece.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return;
            bool on = !IsOn(view.GetZDO());
            view.ClaimOwnership();
            view.GetZDO().Set(Key, on ? 1 : 0);
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, on ? "Conveyor turned on" : "Conveyor turned off");
        }
    }

    /// <summary>
    /// Runs after Piece.SetCreator for every piece; StartsWith lets instance names with extra text
    /// after the conveyor's name match, and only the owner of a valid view writes the off flag.
    /// </summary>
    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    internal static class ConveyorStartStatePatch
    {
        // a conveyor starts out turned off until somebody turns it on.
        private static void Postfix(Piece __instance)
        {
            if (!ConveyorSwitch.StartOff || !__instance.name.StartsWith(Conveyor.PieceName)) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner())
                view.GetZDO().Set(ConveyorSwitch.Key, 0);
        }
    }

    internal static class ConveyorIcons
    {
        private static Sprite gear, power;

        internal static Sprite Gear { get { return gear ?? (gear = Build(false)); } }
        internal static Sprite Power { get { return power ?? (power = Build(true)); } }

        private static Sprite Build(bool powerSymbol)
        {
            Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            Color32[] px = new Color32[128 * 128];
            float center = 63.5f;
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float dx = x - center, dy = y - center;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float angle = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg;
                    bool on;
                    if (powerSymbol)
                    {
                        // circle with a gap at the top and a bar
                        float upDist = Mathf.Abs(Mathf.DeltaAngle(angle, 90f));
                        // Ring 14 pixels wide from radius 36 to 50, cut where the angle is within
                        // 38 degrees of straight up (90 degrees, as texture row 0 is the bottom),
                        // leaving a 76-degree gap that the bar runs through.
                        bool ring = r >= 36f && r <= 50f && upDist > 38f;
                        bool bar = Mathf.Abs(dx) <= 6f && dy >= 6f && dy <= 54f;
                        on = ring || bar;
                    }
                    else
                    {
                        // Folds the angle into 0..45 even for negative Atan2 results (C# % keeps
                        // the sign) and measures distance from the sector middle: at 0 degrees a8
                        // is 22.5, at 22.5 degrees it is 0, so the 8 teeth, where a8 > 11, centre
                        // on multiples of 45 degrees.
                        float a8 = Mathf.Abs(((angle % 45f) + 45f) % 45f - 22.5f);
                        bool ring = r > 38f && r <= 54f && a8 > 11f;
                        // The hub overlaps the teeth between radius 38 and 42 so they join it, and
                        // leaves a hole inside radius 16.
                        bool hub = r <= 42f && r >= 16f;
                        on = ring || hub;
                    }
                    px[y * 128 + x] = on ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 0);
                }
            tex.SetPixels32(px);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
