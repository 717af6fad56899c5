/*
 * Plays short positional sound effects from OGG files, reaching Unity's audio and web-request
 * types only through reflection. A Harmony postfix on Player.Awake calls Start, which resolves
 * those types, creates a persistent host object and starts one loading coroutine per sound file.
 * Each coroutine stores its finished clip in a shared dictionary keyed by file name. The public
 * methods play a clip only once it is stored, spawning a temporary 3D audio object that destroys
 * itself after the clip ends, so calls made before loading finishes stay silent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

public static class Sounds
{
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("DRAROVIOSounds");

    private const string SnapFile = "Pipe_Snap_Point.ogg";
    private const string UndoFile = "Pipe_Snap_Point_Undo.ogg";
    private const string InputFile = "Pipe_Input_Connection.ogg";
    private const string OutputFile = "Pipe_Output_Connection.ogg";
    private const string DisconnectFile = "Disconnect_Pipe_Socket.ogg";
    private const string PlaceFile = "Conveyor_Combiner_Splitter_Placement_Sound.ogg";

    // Base volumes per sound.
    private const float SnapVolume = 0.30f;
    private const float UndoVolume = 0.30f;
    private const float InputVolume = 0.19f;
    private const float OutputVolume = 0.22f;
    private const float DisconnectVolume = 0.25f;
    private const float PlaceVolume = 0.45f;

    // A small random pitch keeps the same sound
    // from feeling canned when spammed (snap / undo).
    private const float PitchMin = 0.92f;
    private const float PitchMax = 1.08f;
    /// <summary>
    /// Multiplies the base volume for varied sounds, so a 0.30 base lands between 0.285 and 0.315.
    /// </summary>
    private const float VolumeVariance = 0.05f;

    /// <summary>
    /// With the linear rolloff set in Play, sounds are at full volume within 1 unit and fade to
    /// silence at 5 units.
    /// </summary>
    private const float MinDistance = 1f;
    private const float MaxDistance = 5f;

    /// <summary>
    /// Maps file name to a loaded AudioClip, held as object because the clip type is only known
    /// through reflection; only Load writes it, and Play and Ensure read it.
    /// </summary>
    private static readonly Dictionary<string, object> Clips = new Dictionary<string, object>();
    private static readonly System.Random Rng = new System.Random();

    /// <summary>
    /// Resolved by Start; Play stays silent while audioSourceType is null, whether Start has not
    /// run or resolution failed.
    /// </summary>
    private static Type audioSourceType;
    private static Type audioTypeEnum;
    private static Type requestType;
    private static Type handlerType;

    /// <summary>
    /// Start returns early only when both started and host are set, so if the audio types were
    /// missing, host stays null and the next call retries.
    /// </summary>
    private static GameObject host;
    private static bool started;

    /// <summary>
    /// Empty component that exists only so the static class has a MonoBehaviour to run coroutines
    /// on.
    /// </summary>
    private class SoundHost : MonoBehaviour { }

    /// <summary>
    /// Tries to load each named assembly, ignoring any failure, then returns the first loaded
    /// assembly's match for fullName, or null.
    /// </summary>
    private static Type Find(string fullName, params string[] assemblyNames)
    {
        foreach (var name in assemblyNames)
        {
            try
            {
                Assembly.Load(name);
            }
            catch
            {
            }
        }

        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type type = null;
            try
            {
                type = assembly.GetType(fullName, false);
            }
            catch
            {
            }

            if (type != null)
            {
                return type;
            }
        }

        return null;
    }

    public static void Start()
    {
        if (started && host != null)
        {
            return;
        }

        started = true;

        audioSourceType = Find("UnityEngine.AudioSource", "UnityEngine.AudioModule");
        audioTypeEnum = Find("UnityEngine.AudioType", "UnityEngine.AudioModule");
        requestType = Find("UnityEngine.Networking.UnityWebRequestMultimedia", "UnityEngine.UnityWebRequestAudioModule");
        handlerType = Find("UnityEngine.Networking.DownloadHandlerAudioClip", "UnityEngine.UnityWebRequestAudioModule");

        if (audioSourceType == null || audioTypeEnum == null || requestType == null || handlerType == null)
        {
            Log.LogWarning("Audio classes not found, sounds disabled");
            return;
        }

        // DontDestroyOnLoad keeps the host, and with it the loading coroutines, alive across scene
        // changes.
        host = new GameObject("RalroNix_Sounds");
        UnityEngine.Object.DontDestroyOnLoad(host);

        var soundHost = host.AddComponent<SoundHost>();

        Ensure(soundHost, SnapFile);
        Ensure(soundHost, UndoFile);
        Ensure(soundHost, InputFile);
        Ensure(soundHost, OutputFile);
        Ensure(soundHost, DisconnectFile);
        Ensure(soundHost, PlaceFile);
    }

    /// <summary>
    /// Skips files already loaded and logs missing files; otherwise it loads the file
    /// asynchronously on the host.
    /// </summary>
    private static void Ensure(SoundHost h, string file)
    {
        if (Clips.ContainsKey(file))
        {
            return;
        }

        var path = RalroNix.Assets.FilePath(file);

        if (path == null || !File.Exists(path))
        {
            Log.LogWarning("Sound file missing: " + file);
            return;
        }

        h.StartCoroutine(Load(file, path));
    }

    private static IEnumerator Load(string file, string path)
    {
        var uri = new Uri(path).AbsoluteUri;
        // OGGVORBIS is passed so the request decodes the files as Ogg Vorbis audio.
        var audioType = Enum.Parse(audioTypeEnum, "OGGVORBIS");

        var create = requestType.GetMethod("GetAudioClip", new[] { typeof(string), audioTypeEnum });

        if (create == null)
        {
            Log.LogWarning("GetAudioClip not found");
            yield break;
        }

        var request = create.Invoke(null, new object[] { uri, audioType });

        var send = request.GetType().GetMethod("SendWebRequest", Type.EmptyTypes);
        var op = send.Invoke(request, null);

        var isDone = op.GetType().GetProperty("isDone");

        // Yields once per frame until the request completes, so loading never blocks the game.
        while (!(bool)isDone.GetValue(op, null))
        {
            yield return null;
        }

        // GetContent is looked up by the request's exact runtime type and pulls the decoded clip
        // from the finished request.
        var contentMethod = handlerType.GetMethod("GetContent", new[] { request.GetType() });
        var clip = contentMethod != null ? contentMethod.Invoke(null, new[] { request }) : null;

        if (clip == null)
        {
            Log.LogWarning("Failed to load " + file);
            yield break;
        }

        Clips[file] = clip;
        Log.LogInfo("Loaded sound " + file);

        // The request is disposed only after the clip has been stored.
        var disposable = request as IDisposable;

        if (disposable != null)
        {
            disposable.Dispose();
        }
    }

    /// <summary>
    /// Sets a property by name, silently skipping missing or read-only properties and swallowing
    /// any error; an int given for an enum property is converted, which is how rolloffMode 1
    /// becomes an enum value.
    /// </summary>
    private static void Set(object target, string name, object value)
    {
        var property = target.GetType().GetProperty(name);

        if (property == null || !property.CanWrite)
        {
            return;
        }

        try
        {
            if (value is int && property.PropertyType.IsEnum)
            {
                value = Enum.ToObject(property.PropertyType, (int)value);
            }

            property.SetValue(target, value, null);
        }
        catch
        {
        }
    }

    private static float Between(float min, float max)
    {
        // Uniform value from min up to max; for example, NextDouble 0.5 over the pitch range gives
        // 1.00.
        return min + (float)Rng.NextDouble() * (max - min);
    }

    private static void Play(string file, Vector3 position, float volume, bool vary)
    {
        if (audioSourceType == null)
        {
            return;
        }

        object clip;

        if (!Clips.TryGetValue(file, out clip) || clip == null)
        {
            return;
        }

        var pitch = 1f;

        // Only Snap, Undo and Place pass vary; the connection sounds always play at pitch 1 and
        // their base volume.
        if (vary)
        {
            pitch = Between(PitchMin, PitchMax);
            volume *= Between(1f - VolumeVariance, 1f + VolumeVariance);
        }

        var obj = new GameObject("DRAROVIO_Sound");
        obj.transform.position = position;

        var source = obj.AddComponent(audioSourceType);

        Set(source, "clip", clip);
        Set(source, "volume", volume);
        Set(source, "pitch", pitch);
        // A spatial blend of 1 makes the sound fully 3D, so position and the distance limits
        // apply.
        Set(source, "spatialBlend", 1f);
        Set(source, "rolloffMode", 1);
        Set(source, "minDistance", MinDistance);
        Set(source, "maxDistance", MaxDistance);
        Set(source, "dopplerLevel", 0f);
        Set(source, "reverbZoneMix", 0f);
        Set(source, "playOnAwake", false);

        var playMethod = audioSourceType.GetMethod("Play", Type.EmptyTypes);

        if (playMethod != null)
        {
            playMethod.Invoke(source, null);
        }

        // Falls back to one second if the clip exposes no length property.
        var length = 1f;
        var lengthProperty = clip.GetType().GetProperty("length");

        if (lengthProperty != null)
        {
            length = (float)lengthProperty.GetValue(clip, null);
        }

        // A higher pitch shortens playback, so the lifetime is length divided by pitch plus half a
        // second; a 2 s clip at pitch 0.92 lives about 2.67 s. The 0.1 floor avoids dividing by
        // zero.
        UnityEngine.Object.Destroy(obj, (length / Mathf.Max(0.1f, pitch)) + 0.5f);
    }

    public static void Snap(Vector3 position)
    {
        Play(SnapFile, position, SnapVolume, true);
    }

    public static void Undo(Vector3 position)
    {
        Play(UndoFile, position, UndoVolume, true);
    }

    public static void Input(Vector3 position)
    {
        Play(InputFile, position, InputVolume, false);
    }

    public static void Output(Vector3 position)
    {
        Play(OutputFile, position, OutputVolume, false);
    }

    public static void Disconnect(Vector3 position)
    {
        Play(DisconnectFile, position, DisconnectVolume, false);
    }

    public static void Place(Vector3 position)
    {
        Play(PlaceFile, position, PlaceVolume, true);
    }
}

/// <summary>
/// Runs Start after every Player.Awake, and the guard in Start makes repeat calls return at once.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Player), "Awake")]
internal static class SoundAwakePatch
{
    internal static void Postfix()
    {
        Sounds.Start();
    }
}
