// Stand-in for Valheim's GameCamera: the player's camera object, written from the plug-in's calls.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}
