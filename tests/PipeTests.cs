using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RalroNix.Tests
{
    // Jobs J9-J12 and J14-J17: the link tool with "Pipe" selected, driven by aim and clicks.
    public class PipeTests
    {
        /// <summary>
        /// The colour of the input ring while the output is aimed.
        /// </summary>
        private static readonly Color Green = new Color(0.2f, 0.9f, 0.3f);
        /// <summary>
        /// A ring turns this colour once the input socket is aimed.
        /// </summary>
        private static readonly Color Orange = new Color(1f, 0.55f, 0.1f);

        // Two conveyors on a floor, both facing +Z, and the link tool out with "Pipe" selected.
        private static Piece[] Start()
        {
            Play.Build("wood_floor", new Vector3(0f, 0f, 3f));
            // The two conveyors are 1.2 m apart across and 1 m along, so a's output reaches b's
            // input.
            Piece a = Play.Build(Conveyor.PieceName, new Vector3(-0.6f, 0.5f, 2.5f));
            Piece b = Play.Build(Conveyor.PieceName, new Vector3(0.6f, 0.5f, 3.5f));
            Play.Select(Plugin.LinkToolName, Plugin.PipeToolName);
            return new[] { a, b };
        }

        private static Vector3 Output(Piece piece)
        {
            // Sockets sit 0.1 up and 0.182 along the conveyor's own z: the output in front, the
            // input behind.
            return piece.transform.TransformPoint(new Vector3(0f, 0.1f, 0.182f));
        }

        private static Vector3 Input(Piece piece)
        {
            return piece.transform.TransformPoint(new Vector3(0f, 0.1f, -0.182f));
        }

        private static void Draw(params Vector3[] targets)
        {
            foreach (Vector3 target in targets)
            {
                Play.ClickAt(target);
            }
        }

        private static List<ZDO> PipeZdos()
        {
            int prefab = PipePrefab.Name.GetStableHashCode();
            return ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetPrefab() == prefab).ToList();
        }

        private static Pipe Stored(ZDO zdo)
        {
            return PipeLine.Read(zdo.GetByteArray("drarovio_pipe"));
        }

        private static ZDOID Id(Piece piece)
        {
            return piece.GetComponent<ZNetView>().GetZDO().m_uid;
        }

        private static bool Near(Vector3 a, Vector3 b)
        {
            // Points within 1 cm count as the same spot.
            return Vector3.Distance(a, b) < 0.01f;
        }

        // J9: two rings on the aimed conveyor, input behind and output in front; the nearest is Aimed.
        [Fact]
        public void AimedConveyorShowsRingsAndNearestIsAimed()
        {
            Boot.Start();
            Piece[] c = Start();

            Play.Aim(Output(c[0]));
            LineRenderer[] rings = Object.FindObjectsOfType<LineRenderer>().Where(r => r.name == "Ring").ToArray();
            Assert.Equal(2, rings.Length);
            LineRenderer input = rings.Single(r => r.startColor == Green);
            // Points 0 and 12 are taken as opposite on the ring, so their midpoint is its centre.
            Vector3 inCenter = Vector3.Lerp(input.GetPosition(0), input.GetPosition(12), 0.5f);
            Assert.True(Near(Input(c[0]), inCenter));
            Assert.True(SocketPreview.Aimed.IsOutput);
            Assert.True(Near(Output(c[0]), SocketPreview.Aimed.Center));
            Assert.Equal(c[0], SocketPreview.Aimed.Owner);

            // Aimed 5 cm above the input socket.
            Play.Aim(Input(c[0]) + Vector3.up * 0.05f);
            Assert.False(SocketPreview.Aimed.IsOutput);
            Assert.Contains(rings, r => r.startColor == Orange);
        }

        // J10: output, a bend beside, input: one pipe whose ZDO reads back from output to input.
        [Fact]
        public void DrawnPipeIsStoredFromOutputToInput()
        {
            Boot.Start();
            Piece[] c = Start();
            Vector3 bend = new Vector3(-0.2f, 0.5f, 3f);

            Draw(Output(c[0]), bend, Input(c[1]));

            ZDO zdo = Assert.Single(PipeZdos());
            Pipe pipe = Stored(zdo);
            Assert.True(Near(Output(c[0]), pipe.Points.First()));
            Assert.True(Near(Input(c[1]), pipe.Points.Last()));
            // A bend is stored 5 cm above the point clicked.
            Assert.Contains(pipe.Points, p => Near(p, bend + Vector3.up * 0.05f));
            Assert.Equal(Id(c[0]), pipe.OutId);
            Assert.Equal(Id(c[1]), pipe.InId);
            Assert.Equal(Conveyor.PieceName.GetStableHashCode(), pipe.InPrefab);
        }

        // J10: another output, the same piece and a socket beyond "Max pipe length" do not finish.
        [Fact]
        public void RefusedFinishesLeaveTheDraftOpen()
        {
            Plugin plugin = Boot.Start();
            Piece[] c = Start();
            // With 5 m as the limit, the conveyor 10.5 m away is out of reach.
            plugin.Config.Bind("Pipe Drawing", "Max pipe length", 50f).Value = 5f;
            Play.Stand(new Vector3(0f, 0f, 5f));
            Piece far = Play.Build(Conveyor.PieceName, new Vector3(0f, 0f, 10.5f));
            // The tool is selected again after building with the hammer.
            Play.Select(Plugin.LinkToolName, Plugin.PipeToolName);
            Play.Stand(new Vector3(-2.5f, 0f, 3f));

            // From a's output: b's output, a's own input and the far input are each refused,
            // leaving the draft open.
            Draw(Output(c[0]), Output(c[1]), Input(c[0]), Input(far));
            Assert.Empty(PipeZdos());

            Play.ClickAt(Input(c[1]));
            Assert.Single(PipeZdos());
        }

        // J11: a crossing pipe lifts over the first; after the hop key the next crossing one stays straight.
        [Fact]
        public void CrossingPipeHopsUnlessHopIsOff()
        {
            Boot.Start();
            Piece[] c = Start();
            Play.Stand(new Vector3(-2.5f, 0f, 3f));
            // This pair runs across the first pipe's line, so its pipe has to cross it.
            Piece[] more =
            {
                Play.Build(Conveyor.PieceName, new Vector3(0.6f, 0.5f, 2.5f)),
                Play.Build(Conveyor.PieceName, new Vector3(-0.6f, 0.5f, 3.5f))
            };
            Play.Select(Plugin.LinkToolName, Plugin.PipeToolName);
            Draw(Output(c[0]), Input(c[1]));

            Draw(Output(more[0]), Input(more[1]));
            Pipe lifted = Stored(PipeZdos().Single(z => Stored(z).OutId.Equals(Id(more[0]))));
            Assert.Equal(8, lifted.Points.Count);
            // Rises well above the sockets' height of 0.6 to pass over the first pipe.
            Assert.True(lifted.Points.Max(p => p.y) > 0.7f);

            Play.Tap(KeyCode.Z);
            Assert.Equal("Pipe hop: off", MessageHud.instance.m_shown.Last().Text);
            Draw(Output(c[1]), Input(c[0]));
            Pipe straight = Stored(PipeZdos().Single(z => Stored(z).OutId.Equals(Id(c[1]))));
            Assert.Equal(4, straight.Points.Count);
            // 0.5 base height plus the 0.1 socket offset: the pipe stays level at 0.6.
            Assert.All(straight.Points, p => Assert.Equal(0.6f, p.y, 3));
        }

        // J12: a right tap takes back the last bend; a 2 s right hold on a pipe end deletes the pipe.
        [Fact]
        public void RightTapUndoesBendAndRightHoldDeletesPipe()
        {
            Boot.Start();
            Piece[] c = Start();
            Vector3 kept = new Vector3(-0.2f, 0.5f, 3f);
            Vector3 undone = new Vector3(0.3f, 0.5f, 2.4f);

            Draw(Output(c[0]), kept, undone);
            // Button 1 is the right mouse button; a tap takes back the last bend.
            Play.ClickAt(undone, 1);
            Draw(Input(c[1]));
            ZDO zdo = Assert.Single(PipeZdos());
            Assert.Equal(5, Stored(zdo).Points.Count);

            Play.Aim(Input(c[1]));
            // Held just past the 2 s needed to delete.
            Play.Hold(KeyCode.Mouse1, 2.1f);
            Assert.Empty(PipeZdos());
            Assert.False(zdo.IsValid());
        }

        // J12: with no draft, a right tap on a pipe's input end hides the pipe and draws it again from its output.
        [Fact]
        public void RightTapOnPipeEndRegrabsIt()
        {
            Boot.Start();
            Piece[] c = Start();
            Vector3 bend = new Vector3(-0.2f, 0.5f, 3f);
            Piece other = Play.Build(Conveyor.PieceName, new Vector3(0.6f, 0.5f, 2.3f));
            Play.Select(Plugin.LinkToolName, Plugin.PipeToolName);
            Draw(Output(c[0]), bend, Input(c[1]));
            ZDO old = Assert.Single(PipeZdos());

            Play.ClickAt(Input(c[1]), 1);
            // The old pipe is hidden, not gone, until the redraw finishes.
            Assert.False(PipeTool.Pipes.Single().Object.activeSelf);
            Draw(Input(other));
            Pipe pipe = Stored(Assert.Single(PipeZdos()));
            // Finishing the redraw replaces the old ZDO.
            Assert.False(old.IsValid());
            Assert.Equal(Id(c[0]), pipe.OutId);
            Assert.Equal(Id(other), pipe.InId);
            Assert.Contains(pipe.Points, p => Near(p, bend + Vector3.up * 0.05f));
        }

        // J11: a bend too close to a crossed pipe leaves no room for a hop: the reason shows under the crosshair
        // and the finish is refused with a message.
        [Fact]
        public void HopWithoutRoomSaysWhy()
        {
            Boot.Start();
            Piece[] c = Start();
            // A pipe from a to b, then a draft from b with a bend at (0, 0.5, 3.1), close to the
            // pipe it must cross.
            Draw(Output(c[0]), Input(c[1]), Output(c[1]), new Vector3(0f, 0.5f, 3.1f));

            // Cleared so that only labels drawn while aiming at a's input are checked.
            GUI.Drawn.Clear();
            Play.Aim(Input(c[0]));
            Assert.Contains(GUI.Drawn, d => d.text == "Not enough room to hop here");
            Play.Click();
            // The refused finish adds no pipe.
            Assert.Single(PipeZdos());
            Assert.Equal("The pipe has no room to pass over another pipe here", MessageHud.instance.m_shown.Last().Text);
        }

        // J14: pulses are drawn along the pipe each frame while the tool is out, none with "Flow animation" off.
        [Fact]
        public void FlowPulsesRunAlongPipes()
        {
            Plugin plugin = Boot.Start();
            Piece[] c = Start();
            Draw(Output(c[0]), new Vector3(0.9f, 0.5f, 2.2f), Input(c[1]));
            Pipe pipe = Stored(Assert.Single(PipeZdos()));

            Graphics.Drawn.Clear();
            Host.Run(1.5f);
            int first = Graphics.Drawn[0].frame;
            // Every frame from the first pulse to now has at least one pulse drawn.
            Assert.All(Enumerable.Range(first, Time.frameCount - first), f => Assert.Contains(Graphics.Drawn, d => d.frame == f));
            // The matrix's translation column gives each pulse's position, which has to lie on the
            // pipe.
            Assert.All(Graphics.Drawn, d => Assert.True(OnPipe(pipe, new Vector3(d.matrix.m03, d.matrix.m13, d.matrix.m23))));

            plugin.Config.Bind("Pipe Drawing", "Flow animation", true).Value = false;
            Graphics.Drawn.Clear();
            Host.Run(1.5f);
            Assert.Empty(Graphics.Drawn);
        }

        private static bool OnPipe(Pipe pipe, Vector3 point)
        {
            for (int i = 0; i + 1 < pipe.Points.Count; i++)
            {
                Vector3 a = pipe.Points[i];
                Vector3 ab = pipe.Points[i + 1] - a;
                // t is clamped to the segment; two equal points in a row give NaN, which never
                // counts as near.
                float t = Mathf.Clamp01(Vector3.Dot(point - a, ab) / ab.sqrMagnitude);
                if (Vector3.Distance(a + ab * t, point) < 0.01f)
                {
                    return true;
                }
            }
            return false;
        }

        // J15: the pipe's object rebuilt from its ZDO has the same mesh; an end renumbered in place is re-linked.
        [Fact]
        public void ReloadedPipeRebuildsAndRelinksItsEnds()
        {
            Boot.Start();
            Piece[] c = Start();
            Draw(Output(c[0]), Input(c[1]));
            ZDO zdo = Assert.Single(PipeZdos());
            Vector3[] before = ZNetScene.instance.FindInstance(zdo).GetComponent<MeshFilter>().sharedMesh.vertices;

            ZNetScene.instance.Unload(zdo);
            // The input conveyor gets a new id while the pipe is unloaded.
            ZDO renumbered = Renumber(c[1]);
            Host.Step();
            ZNetScene.instance.Reload(zdo);
            Host.Step();

            Assert.Equal(before, ZNetScene.instance.FindInstance(zdo).GetComponent<MeshFilter>().sharedMesh.vertices);
            // The pipe's object re-links to the new id as soon as it loads.
            Assert.Equal(renumbered.m_uid, PipeTool.Pipes.Single().InId);
            Host.Run(2f);
            // The stored ZDO is brought up to date within 2 s.
            Assert.Equal(renumbered.m_uid, Stored(zdo).InId);
        }

        // The piece's ZDO is replaced by a copy with a new id at the same place, as a world load may do.
        private static ZDO Renumber(Piece piece)
        {
            ZDO old = piece.GetComponent<ZNetView>().GetZDO();
            // Same prefab, position and rotation, but a new id.
            ZDO copy = ZDOMan.instance.CreateNewZDO(old.GetPosition(), old.GetPrefab());
            copy.SetRotation(old.GetRotation());
            copy.m_persistent = true;
            // The old instance is unloaded before its ZDO is destroyed.
            ZNetScene.instance.Unload(old);
            old.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(old);
            return copy;
        }

        // J16: a pipe whose conveyor was removed goes after "Pipe removal delay"; an adapter whose chest goes, goes.
        [Fact]
        public void ServerRemovesPipesAndAdaptersThatLostTheirPiece()
        {
            Plugin plugin = Boot.Start();
            Piece[] c = Start();
            // 3 s, so the pipe has to outlast the 2 s check below.
            plugin.Config.Bind("Advanced", "Pipe removal delay", 0.9f).Value = 3f;
            Piece chest = Play.Build("piece_chest_wood", new Vector3(-2.5f, 0f, 1f));
            Piece adapter = Play.Build(Conveyor.AdapterDualName, new Vector3(-1.9f, 0.4f, 1f));
            Play.Select(Plugin.LinkToolName, Plugin.PipeToolName);
            Draw(Output(c[0]), Input(c[1]));
            // Let the pipe and the adapter settle before anything is removed.
            Host.Run(5f);
            ZDO adapterZdo = adapter.GetComponent<ZNetView>().GetZDO();

            Play.Select("Hammer", "wood_floor");
            // Removes the pipe's output conveyor, then the adapter's chest.
            Play.ClickAt(c[0].transform.position + Vector3.up * 0.1f, 2);
            Play.ClickAt(chest.transform.position + Vector3.up * 0.4f, 2);
            Host.Run(2f);
            // The pipe is still there, inside its 3 s delay; the adapter has already gone.
            Assert.Single(PipeZdos());
            Assert.False(adapterZdo.IsValid());
            // 5 s after the removal, past the 3 s delay.
            Host.Run(3f);
            Assert.Empty(PipeZdos());
        }

        // J17: right click opens the build menu, but not while a pipe is being drawn.
        [Fact]
        public void BuildMenuStaysShutWhileDrawing()
        {
            Boot.Start();
            Piece[] c = Start();
            Play.ClickAt(new Vector3(0f, 0.5f, 3f), 1);
            Assert.True(Hud.IsPieceSelectionVisible());
            // A second right click shuts the menu again before a pipe is started.
            Play.ClickAt(new Vector3(0f, 0.5f, 3f), 1);

            Draw(Output(c[0]));
            Play.ClickAt(new Vector3(0f, 0.5f, 3f), 1);
            Assert.False(Hud.IsPieceSelectionVisible());
        }
    }
}
