// Stand-in for the Unity engine's audio (UnityEngine.AudioClip, AudioSource) and its web request loading of audio files (UnityEngine.Networking), decoding Vorbis with NVorbis.
using System;
using System.Collections.Generic;
using System.IO;
using NVorbis;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1
    }

    public enum AudioType
    {
        OGGVORBIS = 14
    }

    public class AudioClip : Object
    {
        // Interleaved samples, samples * channels long.
        private float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new ArgumentException("Length of created clip must be larger than 0");
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[(long)lengthSamples * channels]
            };
        }

        // As in Unity, data past the clip's end wraps around to its start.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) this.data[(start + i) % this.data.Length] = data[i];
            return true;
        }

    }

    public class AudioSource : Behaviour
    {
        private float playTime;

        // Stand-in only: every PlayOneShot, so a caller can see what was played.
        public readonly List<(AudioClip clip, float volume)> OneShots = new List<(AudioClip clip, float volume)>();

        /// <summary>
        /// These settings are only stored; the stub mixes and outputs no sound, unlike Unity.
        /// </summary>
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public bool spatialize { get; set; }
        public bool spatializePostEffects { get; set; }
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float spread { get; set; }
        public bool isPlaying { get; private set; }

        // Seconds into the clip; set before Play it is the start point.
        public float time
        {
            get => playTime;
            set => playTime = clip != null ? Mathf.Clamp(value, 0f, clip.length) : 0f;
        }

        // Plays the clip from `time`; a source already playing starts over.
        public void Play()
        {
            if (clip == null) return;
            if (isPlaying) playTime = 0f;
            isPlaying = true;
        }

        public void Stop()
        {
            isPlaying = false;
            playTime = 0f;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            OneShots.Add((clip, volumeScale));
        }

        internal override void EngineUpdate(float dt)
        {
            if (!enabled || !isPlaying) return;
            float len = clip != null ? clip.length : 0f;
            playTime += dt * Math.Abs(pitch);
            if (playTime < len) return;
            if (loop && len > 0f) playTime %= len;
            else Stop();
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation
    {
        private readonly UnityWebRequest request;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            this.request = request;
        }

        /// <summary>
        /// Done as soon as SendWebRequest returns, since the stub reads the file at once; unlike
        /// Unity's, this class does not derive from AsyncOperation.
        /// </summary>
        public bool isDone => request.result != UnityWebRequest.Result.InProgress;
    }

    public class DownloadHandler
    {
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        internal readonly AudioType audioType;
        internal AudioClip audioClip;

        public DownloadHandlerAudioClip(string uri, AudioType audioType)
        {
            // The uri argument is ignored here; SendWebRequest reads the request's own uri.
            this.audioType = audioType;
        }

        /// <summary>
        /// Stored but not acted on: the clip is always decoded whole, and Create ignores its stream
        /// flag in this stub.
        /// </summary>
        public bool streamAudio { get; set; }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (!(www.downloadHandler is DownloadHandlerAudioClip h))
                throw new InvalidOperationException("The request has no DownloadHandlerAudioClip");
            return h.audioClip;
        }

        // Decodes a whole Vorbis stream into a clip.
        internal void Decode(Stream stream)
        {
            using (var reader = new VorbisReader(stream, false))
            {
                int ch = reader.Channels;
                var buffer = new float[Math.Max(1, reader.TotalSamples) * ch];
                int total = 0;
                while (true)
                {
                    if (total == buffer.Length) Array.Resize(ref buffer, buffer.Length * 2);
                    int n = reader.ReadSamples(buffer, total, buffer.Length - total);
                    if (n <= 0) break;
                    total += n;
                }
                if (total < ch) throw new InvalidDataException("no audio samples");
                AudioClip clip = AudioClip.Create("", total / ch, ch, reader.SampleRate, streamAudio);
                Array.Resize(ref buffer, total / ch * ch);
                clip.SetData(buffer, 0);
                audioClip = clip;
            }
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            DataProcessingError
        }

        private readonly string uri;

        internal UnityWebRequest(string uri, DownloadHandler downloadHandler)
        {
            this.uri = uri;
            this.downloadHandler = downloadHandler;
        }

        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        // The stand-in reads local files only, wholly and at once.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = LocalPath(uri);
            if (path == null || !File.Exists(path))
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            else if (downloadHandler is DownloadHandlerAudioClip h)
            {
                if (h.audioType != AudioType.OGGVORBIS)
                {
                    result = Result.DataProcessingError;
                    error = $"Audio type {h.audioType} is not supported by the stand-in";
                }
                else
                {
                    try
                    {
                        using (var fs = File.OpenRead(path)) h.Decode(fs);
                        result = Result.Success;
                    }
                    catch (Exception e)
                    {
                        result = Result.DataProcessingError;
                        error = "Unsupported file or audio format: " + e.Message;
                    }
                }
            }
            else result = Result.Success;
            return new UnityWebRequestAsyncOperation(this);
        }

        // "file:" URIs with any number of slashes, or a host, before the path; null for other schemes.
        private static string LocalPath(string uri)
        {
            if (uri == null || !uri.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return null;
            string rest = uri.Substring(5);
            if (rest.StartsWith("//") && !rest.StartsWith("///"))
            {
                // file://host/path
                int slash = rest.IndexOf('/', 2);
                rest = slash < 0 ? "" : rest.Substring(slash);
            }
            rest = "/" + rest.TrimStart('/');
            // A Windows drive path: "/C:/x" -> "C:/x".
            if (rest.Length >= 3 && rest[2] == ':' && char.IsLetter(rest[1])) rest = rest.Substring(1);
            // The raw path first, as callers pass unescaped paths; else the percent-decoded one.
            return File.Exists(rest) ? rest : Uri.UnescapeDataString(rest);
        }

        // Nothing stays open: the file was read whole at SendWebRequest.
        public void Dispose()
        {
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
