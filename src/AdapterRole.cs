using System.Collections.Generic;
using UnityEngine;

namespace RalroNix
{
    // What a furnace-shaped machine's inputs are for, decided from what each one already accepts -
    // the machine's own data, never its name.
    internal static class AdapterRole
    {
        internal const string Key = "drarovio_role";
        internal const int Any = 0;
        internal const int Ore = 1;
        internal const int Fuel = 2;

        // How close a position must be to an input spot to count as aimed at it.
        private const float Near = 0.45f;

        /// <summary>
        /// True only for a Smelter with a fuel item and at least two input spots that list accepted
        /// items. inputs is always a new list, even when this returns false.
        /// </summary>
        internal static bool Typed(Piece host, out Smelter smelter, out List<SocketPreview.Spot> inputs)
        {
            smelter = host != null ? host.GetComponent<Smelter>() : null;
            inputs = new List<SocketPreview.Spot>();
            if (smelter == null || smelter.m_fuelItem == null)
            {
                return false;
            }
            foreach (SocketPreview.Spot spot in SocketPreview.MachineSpots(host))
            {
                if (!spot.IsOutput && spot.Items != null && spot.Items.Count > 0)
                {
                    inputs.Add(spot);
                }
            }
            // With fewer than two typed inputs there is no ore end and fuel end to tell apart.
            return inputs.Count >= 2;
        }

        internal static int OfSpot(Smelter smelter, SocketPreview.Spot spot)
        {
            // A spot that accepts the fuel item counts as fuel even if it takes other items too.
            // Every other input counts as ore.
            return spot.Items.Contains(smelter.m_fuelItem.gameObject.name) ? Fuel : Ore;
        }

        // Which end of a typed machine the belt being placed at this position should deliver to. Zero
        // when the target is untyped or no input is near enough, so the game's own naming stands
        // everywhere else.
        internal static int For(Piece host, Vector3 position)
        {
            Smelter smelter;
            List<SocketPreview.Spot> inputs;
            if (!Typed(host, out smelter, out inputs))
            {
                return Any;
            }
            SocketPreview.Spot nearest = null;
            // Starting at Near means a spot 0.45 or farther away never wins. On a tie the first
            // spot found is kept.
            float best = Near;
            foreach (SocketPreview.Spot spot in inputs)
            {
                float gap = Vector3.Distance(spot.Center, position);
                if (gap < best)
                {
                    best = gap;
                    nearest = spot;
                }
            }
            return nearest == null ? Any : OfSpot(smelter, nearest);
        }
    }
}
