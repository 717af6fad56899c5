using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace RalroNix.Tests
{
    public class ArtTests
    {
        // J35: placed belt pieces wear the generated art, the link tool is gray, the six pieces get rendered icons;
        // a strip wider than the atlas is scaled down into it.
        [Fact]
        public void PiecesWearGeneratedArtToolIsGrayIconsAreRendered()
        {
            // Icons are rendered once a run; each boot here makes its pieces anew.
            AccessTools.Field(typeof(Plugin).Assembly.GetType("RalroNix.IconRenderer"), "done").SetValue(null, false);
            Boot.Start();

            Piece floor = Play.Build("wood_floor", new Vector3(0f, 0f, 3f));
            Piece smelter = Play.Build("smelter", new Vector3(3f, 0f, 3f));
            foreach (string name in new[] { Conveyor.PieceName, Conveyor.SplitterName, Conveyor.AdapterInName })
            {
                // The input adapter goes on the smelter, at local point (-0.3, 0.5, 0.75). The
                // belt and the splitter go half a unit above the centre of the floor.
                Vector3 at = name == Conveyor.AdapterInName ? smelter.transform.TransformPoint(new Vector3(-0.3f, 0.5f, 0.75f)) : floor.transform.TransformPoint(new Vector3(0f, 0.5f, 0f));
                Piece piece = Play.Build(name, at);
                Assert.True(piece != null, name + " was not placed");
                Texture2D art = (Texture2D)piece.GetComponentInChildren<MeshRenderer>().sharedMaterial.mainTexture;
                // Each mesh UV is scaled to pixel coordinates and the texture is sampled there.
                // More than 10 distinct colours means the piece shows varied art rather than one
                // flat colour.
                int colours = piece.GetComponentInChildren<MeshFilter>().sharedMesh.uv
                    .Select(uv => art.GetPixel((int)(uv.x * art.width), (int)(uv.y * art.height))).Distinct().Count();
                Assert.True(colours > 10, name + " shows " + colours + " colours");
                // The piece is destroyed and a frame is stepped before the next build, which frees
                // the spot on the floor for the next piece.
                Object.Destroy(piece.gameObject);
                Host.Step();
            }

            ItemDrop tool = ObjectDB.instance.GetItemPrefab(Plugin.LinkToolName).GetComponent<ItemDrop>();
            // The true argument includes inactive children, so every renderer of the tool must
            // carry the same dark gray.
            Renderer[] parts = tool.GetComponentsInChildren<Renderer>(true);
            Assert.NotEmpty(parts);
            Assert.All(parts, r => Assert.Equal(new Color(0.30f, 0.30f, 0.32f), r.sharedMaterial.color));
            Texture2D hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0].texture;
            Texture2D icon = tool.m_itemData.m_shared.m_icons[0].texture;
            Assert.NotSame(hammer, icon);
            Color from = hammer.GetPixel(32, 32), gray = icon.GetPixel(32, 32);
            // The icon pixel must be the hammer pixel's luminance (0.299 R + 0.587 G + 0.114 B)
            // scaled by 0.7. For example, a white hammer pixel gives 0.7, compared to two
            // decimals.
            Assert.Equal((from.r * 0.299f + from.g * 0.587f + from.b * 0.114f) * 0.7f, gray.r, 2);
            // Equal red and green channels show the icon is gray rather than tinted.
            Assert.Equal(gray.r, gray.g, 3);

            string[] names = { Conveyor.PieceName, Conveyor.SplitterName, Conveyor.CombinerName, Conveyor.AdapterDualName, Conveyor.AdapterInName, Conveyor.AdapterOutName };
            // The last six render requests must target the six pieces, in this order.
            Assert.Equal(names, RenderManager.Instance.Rendered.Skip(RenderManager.Instance.Rendered.Count - 6).Select(r => r.Target.name));
            Assert.All(names, n => Assert.Equal(128, PieceManager.Instance.GetPiece(n).PiecePrefab.GetComponent<Piece>().m_icon.texture.width));

            // A long thin strip is packed inside the atlas too.
            Mesh strip = new Mesh { name = "strip", vertices = new Vector3[4] };
            // The strip's UVs run 1.5 wide but only 0.01 high. The check after Finish requires
            // every u to land inside 0..1, so the packer must scale the strip down.
            UvPack.Begin("strip");
            UvPack.Add(0, 4);
            List<Vector2> uvs = new List<Vector2> { new Vector2(0f, 0f), new Vector2(1.5f, 0f), new Vector2(1.5f, 0.01f), new Vector2(0f, 0.01f) };
            UvPack.Track(strip, uvs, new List<int> { 0, 1, 2, 0, 2, 3 });
            UvPack.Finish();
            Assert.All(strip.uv, uv => Assert.InRange(uv.x, 0f, 1f));
        }

        // J36: placing a conveyor, starting a pipe at its output and input, a bend, an undo and a disconnect each sound.
        [Fact]
        public void PlacingAndPipeActionsPlayTheirSounds()
        {
            Boot.Start();
            Play.Build("wood_floor", new Vector3(0f, 0f, 3f));
            // Sounds from placing the floor are cleared so that Heard sees only the conveyor's
            // placement sound.
            AudioSource.Played.Clear();
            Piece conveyor = Play.Build(Conveyor.PieceName, new Vector3(0f, 0.5f, 3f));
            AudioSource.Playback placed = Heard("Conveyor_Combiner_Splitter_Placement_Sound");
            Assert.True(placed.source.isPlaying);
            Assert.True(Vector3.Distance(conveyor.transform.position, placed.source.transform.position) < 0.01f);

            Play.Select(Plugin.LinkToolName, Plugin.PipeToolName);
            // Local z +0.182 on the conveyor is the point expected to start a pipe at its output.
            // The click at -0.182 below is the input side.
            Play.ClickAt(conveyor.transform.TransformPoint(new Vector3(0f, 0.1f, 0.182f)));
            Heard("Pipe_Output_Connection");
            // A click in open space adds a bend point.
            Play.ClickAt(new Vector3(0.6f, 0.5f, 3.6f));
            Heard("Pipe_Snap_Point");
            // A click with button 1 at the same point undoes that bend.
            Play.ClickAt(new Vector3(0.6f, 0.5f, 3.6f), 1);
            Heard("Pipe_Snap_Point_Undo");
            // Holding the right mouse button for 2.1 s of game time and then releasing it
            // disconnects the pipe socket.
            Input.PressMouse(1);
            Host.Run(2.1f);
            Input.ReleaseMouse(1);
            Host.Step();
            Heard("Disconnect_Pipe_Socket");
            Play.ClickAt(conveyor.transform.TransformPoint(new Vector3(0f, 0.1f, -0.182f)));
            Heard("Pipe_Input_Connection");
        }

        // The one sound played since the last check, from a "DRAROVIO_Sound" object.
        private static AudioSource.Playback Heard(string clip)
        {
            // Assert.Single fails when no sound or more than one sound was played since the last
            // clear.
            AudioSource.Playback played = Assert.Single(AudioSource.Played);
            Assert.Equal(clip, played.clip.name);
            Assert.Equal("DRAROVIO_Sound", played.source.gameObject.name);
            AudioSource.Played.Clear();
            return played;
        }
    }
}
