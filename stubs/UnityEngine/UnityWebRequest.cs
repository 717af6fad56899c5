// Stand-in for UnityEngine.Networking's audio loading (UnityWebRequest, UnityWebRequestMultimedia, DownloadHandlerAudioClip): reads file:// URIs at once and makes an AudioClip with the length found in an Ogg Vorbis or WAV file. Written from the plug-in's calls.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }

        public virtual void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly string uri;
        private readonly AudioType type;

        public DownloadHandlerAudioClip(string uri, AudioType audioType)
        {
            this.uri = uri;
            type = audioType;
        }

        public AudioClip audioClip { get; private set; }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            DownloadHandlerAudioClip handler = www.downloadHandler as DownloadHandlerAudioClip;
            // This stub gives null for an unfinished request, where Unity throws.
            if (handler == null || !www.isDone || www.error != null)
            {
                return null;
            }
            return handler.audioClip;
        }

        internal void Receive(byte[] bytes)
        {
            data = bytes;
            float length = 0f;
            int rate = 44100;
            int channels = 1;
            // The audioType given to the constructor is never read here. The format is guessed
            // from the bytes, Ogg Vorbis first and WAV second. When neither gives a length, the
            // clip still gets 0.5 seconds at 44100 Hz mono, whereas Unity decodes by the given
            // type.
            if (!Ogg(bytes, ref length, ref rate, ref channels))
            {
                Wav(bytes, ref length, ref rate, ref channels);
            }
            if (length <= 0f)
            {
                length = 0.5f;
            }
            audioClip = new AudioClip(Path.GetFileNameWithoutExtension(new Uri(uri).LocalPath), length, rate, channels);
        }

        // Length from the last page's granule position and the Vorbis identification header's sample rate.
        private static bool Ogg(byte[] b, ref float length, ref int rate, ref int channels)
        {
            if (b.Length < 58 || Encoding.ASCII.GetString(b, 0, 4) != "OggS")
            {
                return false;
            }
            int packet = 27 + b[26];
            if (packet + 16 > b.Length || b[packet] != 1 || Encoding.ASCII.GetString(b, packet + 1, 6) != "vorbis")
            {
                return false;
            }
            channels = b[packet + 11];
            rate = BitConverter.ToInt32(b, packet + 12);
            for (int i = b.Length - 27; i >= 0; i--)
            {
                if (b[i] == (byte)'O' && b[i + 1] == (byte)'g' && b[i + 2] == (byte)'g' && b[i + 3] == (byte)'S')
                {
                    long granule = BitConverter.ToInt64(b, i + 6);
                    if (rate > 0 && granule > 0)
                    {
                        length = (float)((double)granule / rate);
                    }
                    break;
                }
            }
            return true;
        }

        // Length from the data chunk's size and the fmt chunk.
        private static void Wav(byte[] b, ref float length, ref int rate, ref int channels)
        {
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
            {
                return;
            }
            int bytesPerSecond = 0;
            for (int pos = 12; pos + 8 <= b.Length;)
            {
                string id = Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                if (id == "fmt " && pos + 24 <= b.Length)
                {
                    channels = BitConverter.ToInt16(b, pos + 10);
                    rate = BitConverter.ToInt32(b, pos + 12);
                    bytesPerSecond = BitConverter.ToInt32(b, pos + 16);
                }
                else if (id == "data" && bytesPerSecond > 0)
                {
                    length = (float)size / bytesPerSecond;
                }
                if (size < 0)
                {
                    break;
                }
                pos += 8 + size + (size & 1);
            }
        }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public UnityWebRequest(string url, DownloadHandler downloadHandler)
        {
            this.url = url;
            this.downloadHandler = downloadHandler;
        }

        public string url { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool isDone { get; private set; }
        public string error { get; private set; }

        // Reads a file:// URI at once; other schemes fail with an error.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                // Unity also fetches http and https addresses, but here any URI that is not a file
                // fails, and the message of any thrown exception becomes error.
                Uri uri = new Uri(url);
                if (!uri.IsFile)
                {
                    throw new NotSupportedException("only file:// URIs can be read here");
                }
                byte[] bytes = File.ReadAllBytes(uri.LocalPath);
                if (downloadHandler is DownloadHandlerAudioClip clip)
                {
                    clip.Receive(bytes);
                }
                else if (downloadHandler != null)
                {
                    downloadHandler.data = bytes;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            isDone = true;
            return new UnityWebRequestAsyncOperation { webRequest = this, isDone = true };
        }

        public void Dispose()
        {
            downloadHandler?.Dispose();
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, new DownloadHandlerAudioClip(uri, audioType));
        }
    }
}
