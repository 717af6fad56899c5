// Stand-in for Valheim's Game: the running game session, written from the plug-in's calls.
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    // Stand-in only: read by IsPaused.
    public static bool m_paused;

    public void Awake()
    {
        instance = this;
    }

    // The frame driver runs it before the first Update, as the engine does.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsPaused()
    {
        return m_paused;
    }
}
