/*
 * Finds the bytes of a named asset, first as a loose file in the plugin's asset directory and then
 * as a manifest resource whose name is a fixed prefix plus the file name. FilePath builds on
 * ReadBytes to give Unity a real path on disk. It writes embedded data into a cache folder only
 * when no loose copy exists. Both methods return null instead of throwing when the asset cannot be
 * found or read, and they log a warning when an I/O call fails.
 */
using System.IO;
using System.Reflection;
using UnityEngine;

namespace RalroNix
{
    // Bytes of a file shipped next to the plugin. Read from disk when the file is there,
    // otherwise from the resources embedded in the dll itself.
    internal static class Assets
    {
        internal static byte[] ReadBytes(string file)
        {
            try
            {
                // A loose file wins over the embedded copy, so dropping a file next to the dll
                // replaces the bundled asset.
                string path = Path.Combine(Plugin.AssetDirectory(), file);
                if (File.Exists(path))
                {
                    return File.ReadAllBytes(path);
                }
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("DRAROVIOAssets." + file))
                {
                    // GetManifestResourceStream gives null when no resource has that name, so
                    // callers get the same null they get for a failed read.
                    if (s == null)
                    {
                        return null;
                    }
                    byte[] buf = new byte[s.Length];
                    int n = 0;
                    // Stream.Read may return fewer bytes than were asked for, so the loop keeps
                    // reading until the buffer is full or the stream ends. An early end leaves the
                    // tail of the buffer zero-filled.
                    while (n < buf.Length)
                    {
                        int r = s.Read(buf, n, buf.Length - n);
                        if (r <= 0)
                        {
                            break;
                        }
                        n += r;
                    }
                    return buf;
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Could not read asset " + file + ": " + ex.Message);
                return null;
            }
        }

        // A real file Unity can load from. Loose files keep their own path; embedded ones are
        // cached under Application.temporaryCachePath.
        internal static string FilePath(string file)
        {
            string loose = Path.Combine(Plugin.AssetDirectory(), file);
            if (File.Exists(loose))
            {
                return loose;
            }
            byte[] data = ReadBytes(file);
            if (data == null)
            {
                return null;
            }
            try
            {
                string dir = Path.Combine(Application.temporaryCachePath, Plugin.PluginName);
                Directory.CreateDirectory(dir);
                string cached = Path.Combine(dir, file);
                // The cached copy is rewritten only when it is missing or its size differs from
                // the data, so a same-size copy is kept as it is.
                if (!File.Exists(cached) || new FileInfo(cached).Length != data.Length)
                {
                    File.WriteAllBytes(cached, data);
                }
                return cached;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Could not extract asset " + file + ": " + ex.Message);
                return null;
            }
        }
    }
}
