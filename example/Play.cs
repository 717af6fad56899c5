using System.Linq;
using UnityEngine;

// What a player does: stand, look, press keys and mouse buttons, build with a tool. Each action runs frames.
internal static class Play
{
    internal static Player Player
    {
        get { return Player.m_localPlayer; }
    }

    internal static void Stand(Vector3 feet)
    {
        Player.transform.position = feet;
    }

    internal static void Aim(Vector3 target)
    {
        Player.m_eye.rotation = Quaternion.LookRotation(target - Player.m_eye.position);
        Host.Step();
    }

    internal static void Tap(KeyCode key)
    {
        Input.Press(key);
        Host.Step();
        Input.Release(key);
        Host.Step();
    }

    internal static void Hold(KeyCode key, float seconds)
    {
        Input.Press(key);
        Host.Run(seconds);
        Input.Release(key);
        Host.Step();
    }

    internal static void Click(int button = 0)
    {
        Input.PressMouse(button);
        Host.Step();
        Input.ReleaseMouse(button);
        Host.Step();
    }

    // Aims and clicks, then waits out the pipe tool's guard against double clicks.
    internal static void ClickAt(Vector3 target, int button = 0)
    {
        Aim(target);
        Click(button);
        Host.Run(0.25f);
    }

    // Takes a tool and selects one of its pieces.
    internal static void Select(string tool, string piece)
    {
        GameHost.Equip(tool);
        Host.Step();
        Player.SetSelectedPiece(Player.m_buildPieces.m_pieces.First(p => p.name == piece).GetComponent<Piece>());
        Host.Step();
    }

    // Builds a piece with the hammer where the crosshair meets target; the new piece, or null.
    internal static Piece Build(string piece, Vector3 target)
    {
        Select("Hammer", piece);
        Aim(target);
        Piece[] before = Piece.s_allPieces.ToArray();
        Click();
        return Piece.s_allPieces.FirstOrDefault(p => !before.Contains(p) && p.name.StartsWith(piece));
    }
}
