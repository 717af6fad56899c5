using UnityEngine;
using Xunit;

namespace RalroNix.Tests
{
    public class PlacementTests
    {
        /// <summary>
        /// Throws if the piece has no ZNetView, so use it only on pieces that come from the
        /// network.
        /// </summary>
        private static ZDO Zdo(Piece piece)
        {
            return piece.GetComponent<ZNetView>().GetZDO();
        }

        // J5: a conveyor lies on the floor turned with it; Shift puts the next one on its rail; a bulge lifts it on feet.
        [Fact]
        public void ConveyorLiesOnFloorSnapsToRailAndLiftsOverBulge()
        {
            Boot.Start();
            Piece floor = Play.Build("wood_floor", new Vector3(0f, 0f, 3f));
            Assert.NotNull(floor);
            // A floor on a slope.
            floor.transform.rotation = Quaternion.Euler(-15f, 0f, 0f);

            // The point is 0.5 along the tilted floor's own up axis, so the expected local height
            // is 0.5 whatever the slope.
            Piece first = Play.Build(Conveyor.PieceName, floor.transform.TransformPoint(new Vector3(0f, 0.5f, 0f)));
            Assert.NotNull(first);
            // Measured in the floor's local space, so the 15° tilt cannot hide a wrong height.
            // Precision is three decimals.
            Assert.Equal(0.5f, floor.transform.InverseTransformPoint(first.transform.position).y, 3);
            Assert.True(Vector3.Angle(first.transform.up, floor.transform.up) < 0.1f);

            Input.Press(KeyCode.LeftShift);
            // The 0.08 forward nudge is what the Shift rail snap has to remove, so the offset
            // along forward must come back as zero.
            Vector3 beside = first.transform.position + first.transform.right * 0.6f + first.transform.forward * 0.08f;
            Piece second = Play.Build(Conveyor.PieceName, beside);
            Input.Release(KeyCode.LeftShift);
            Assert.NotNull(second);
            Assert.Equal(0f, Vector3.Dot(second.transform.position - first.transform.position, first.transform.forward), 3);
            // A conveyor snapped onto a rail over a flat collider gets no lift.
            Assert.Equal(0f, Zdo(second).GetFloat(MountLift.Key, 0f));

            // The floor's planks stand 1.5 cm over its collider.
            Transform model = floor.transform.Find("model");
            model.localScale += new Vector3(0f, 0.03f, 0f);
            Piece lifted = Play.Build(Conveyor.PieceName, floor.transform.TransformPoint(new Vector3(0.6f, 0.5f, -0.6f)));
            Assert.Equal(0.015f, Zdo(lifted).GetFloat(MountLift.Key, 0f), 3);
            // 0.5 above the collider plus the 0.015 lift gives 0.515.
            Assert.Equal(0.515f, floor.transform.InverseTransformPoint(lifted.transform.position).y, 3);
            // The feet are checked only after 0.5 s of host time has run.
            Host.Run(0.5f);
            Transform feet = lifted.transform.Find("DRAROVIO_Feet");
            Assert.NotNull(feet);
            Assert.True(feet.gameObject.activeSelf);
        }

        // J6: an input adapter aimed near the furnace's fuel spot sits on it; a storage adapter goes on the chest's face.
        [Fact]
        public void AdaptersSitOnMachineSpotAndChestFace()
        {
            Boot.Start();
            Smelter smelter = Play.Build("smelter", new Vector3(0f, 0f, 4f)).GetComponent<Smelter>();
            Play.Build("piece_chest_wood", new Vector3(2.5f, 0f, 4f));
            Play.Stand(new Vector3(0f, 0f, 7f));

            Vector3 fuel = smelter.m_addWoodSwitch.transform.position;
            // The aim is off by about 0.19 m (√(0.15² + 0.1² + 0.05²)), and the snap has to bring
            // it within 0.05.
            Piece inlet = Play.Build(Conveyor.AdapterInName, fuel + new Vector3(0.15f, 0.1f, 0.05f));
            Assert.NotNull(inlet);
            Assert.True(Vector3.Distance(fuel, inlet.transform.position) < 0.05f);
            // A seated adapter's up axis points along world +z.
            Assert.True(Vector3.Angle(Vector3.forward, inlet.transform.up) < 0.1f);

            Piece storage = Play.Build(Conveyor.AdapterDualName, new Vector3(2.8f, 0.6f, 4.35f));
            Assert.NotNull(storage);
            // The aim is 0.3 off in x and 0.2 off in y. The 1 mm tolerance demands an exact snap
            // to the face point.
            Assert.True(Vector3.Distance(new Vector3(2.5f, 0.4f, 4.35f), storage.transform.position) < 0.001f);
            Assert.True(Vector3.Angle(Vector3.forward, storage.transform.up) < 0.1f);
        }

        // J6: a second adapter too close to the first is refused, and only the dual adapter fits a kiln.
        [Fact]
        public void AdapterPlacementIsRefusedWhereItDoesNotFit()
        {
            Boot.Start();
            Play.Build("piece_chest_wood", new Vector3(0f, 0f, 3f));
            Piece kiln = Play.Build("charcoal_kiln", new Vector3(3f, 0f, 4f));
            Assert.NotNull(Play.Build(Conveyor.AdapterDualName, new Vector3(0f, 0.4f, 2.65f)));

            // Only 0.3 m right of and 0.1 m above the first adapter. A refusal returns null and
            // leaves the status Invalid.
            Assert.Null(Play.Build(Conveyor.AdapterDualName, new Vector3(0.3f, 0.5f, 2.65f)));
            Assert.Equal(Player.PlacementStatus.Invalid, Play.Player.m_placementStatus);

            Vector3 face = kiln.transform.position + new Vector3(0f, 1f, -1f);
            Assert.Null(Play.Build(Conveyor.AdapterInName, face));
            Assert.Equal(Player.PlacementStatus.Invalid, Play.Player.m_placementStatus);
            Piece dual = Play.Build(Conveyor.AdapterDualName, face);
            // The expected spot comes from the same helper, so the kiln's geometry is not written
            // into the test.
            SocketPreview.TryKilnSpot(kiln, out Vector3 spot, out _);
            Assert.True(Vector3.Distance(spot, dual.transform.position) < 0.001f);
        }

        // J7: placed adapters link to their box; an input adapter takes its role from the spot it sits on.
        [Fact]
        public void PlacedAdapterLinksToItsHostWithRole()
        {
            Boot.Start();
            Piece furnace = Play.Build("smelter", new Vector3(0f, 0f, 4f));
            Smelter smelter = furnace.GetComponent<Smelter>();
            Play.Stand(new Vector3(0f, 0f, 7f));
            Piece onFuel = Play.Build(Conveyor.AdapterInName, smelter.m_addWoodSwitch.transform.position);
            Piece onOre = Play.Build(Conveyor.AdapterInName, smelter.m_addOreSwitch.transform.position);
            // Linking runs on host time, so the ZDO fields are read only after it has passed.
            Host.Run(0.5f);

            ZDO host = Zdo(furnace);
            ZDO adapter = Zdo(onFuel);
            Assert.Equal(host.m_uid, adapter.GetZDOID("drarovio_host"));
            Assert.Equal(host.GetPosition(), adapter.GetVec3("drarovio_host_pos", Vector3.zero));
            // The host prefab is stored as the stable hash of its name.
            Assert.Equal("smelter".GetStableHashCode(), adapter.GetInt("drarovio_host_prefab"));
            // The default of -1 tells a missing role apart from a stored one.
            Assert.Equal(AdapterRole.Fuel, adapter.GetInt(AdapterRole.Key, -1));
            Assert.Equal(AdapterRole.Ore, Zdo(onOre).GetInt(AdapterRole.Key, -1));
        }

        // J7: the link is checked again at 5 s and at 15 s: an adapter whose box was carried off links to the box
        // now standing in its place.
        [Fact]
        public void AdapterLinkIsCheckedAgainAtFiveAndFifteenSeconds()
        {
            Boot.Start();
            Vector3 spot = new Vector3(0f, 0f, 3f);
            Piece first = Play.Build("piece_chest_wood", spot);
            ZDO adapter = Zdo(Play.Build(Conveyor.AdapterDualName, new Vector3(0f, 0.4f, 2.65f)));
            // This is t = 1 s, and the first link exists.
            Host.Run(1f);
            Assert.Equal(Zdo(first).m_uid, adapter.GetZDOID("drarovio_host"));
            Play.Stand(new Vector3(-2.5f, 0f, 3f));

            first.transform.position += Vector3.right * 3f;
            Piece second = Play.Build("piece_chest_wood", spot);
            // This is t = 3.5 s. The 5 s check has not run yet, so the link still names the
            // carried-off chest.
            Host.Run(2.5f);
            Assert.Equal(Zdo(first).m_uid, adapter.GetZDOID("drarovio_host"));
            // This is t = 5.5 s, past the 5 s check, so the link moves to the chest now standing
            // on the spot.
            Host.Run(2f);
            Assert.Equal(Zdo(second).m_uid, adapter.GetZDOID("drarovio_host"));

            second.transform.position += Vector3.forward * 3f;
            Piece third = Play.Build("piece_chest_wood", spot);
            // This is t = 15.5 s, which covers the 15 s check.
            Host.Run(10f);
            Assert.Equal(Zdo(third).m_uid, adapter.GetZDOID("drarovio_host"));
        }

        // J8: with a conveyor in front of an adapter, the hammer's remove takes the adapter.
        [Fact]
        public void RemoveReachesAdapterBehindAPiece()
        {
            Boot.Start();
            Play.Build("piece_chest_wood", new Vector3(0f, 0f, 3f));
            Vector3 face = new Vector3(0f, 0.4f, 2.65f);
            Piece adapter = Play.Build(Conveyor.AdapterDualName, face);
            Piece front = Play.Build(Conveyor.PieceName, face);
            Assert.NotNull(front);

            Play.Aim(face);
            Play.Click(2);
            // Unity's overloaded == treats a destroyed object as null, which Assert.Null would not
            // see.
            Assert.True(adapter == null);
            Assert.True(front != null);
        }
    }
}
