// Stand-in for Unity's audio and its web request loader: clips read through NVorbis for their real length; nothing is played on a device.
using System;
using System.IO;
using NVorbis;

namespace UnityEngine
{
    public enum AudioType { OGGVORBIS }
    public enum AudioRolloffMode { Linear }

    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = (float)lengthSamples / frequency };

        internal static AudioClip Read(string path)
        {
            using (var vorbis = new VorbisReader(path))
                return new AudioClip { name = Path.GetFileNameWithoutExtension(path), length = (float)vorbis.TotalTime.TotalSeconds };
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        /// <summary>
        /// Nothing reads this here, so a source never plays on wake as Unity's does.
        /// </summary>
        public bool playOnAwake;
        public bool loop;
        /// <summary>
        /// Defaults to 0 on a new source here, while Unity's default is 1.
        /// </summary>
        public float volume;
        public float spatialBlend;
        public AudioRolloffMode rolloffMode;
        public float minDistance;
        public float maxDistance;
        public float dopplerLevel;

        float playingUntil = -1f;

        public bool isPlaying => clip != null && (loop ? playingUntil >= 0f : Time.time < playingUntil);

        public void Play() => playingUntil = clip != null ? Time.time + clip.length : -1f;
        public void Stop() => playingUntil = -1f;

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            var go = new GameObject("Sound played at a point");
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.Play();
            Object.Destroy(go, clip.length);
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Networking
{
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class DownloadHandler : IDisposable
    {
        public void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        internal readonly string uri;
        internal AudioClip clip;

        public DownloadHandlerAudioClip(string uri) { this.uri = uri; }

        public bool streamAudio { get; set; }

        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).clip;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { Success, DataProcessingError }

        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        /// <summary>Reads the file at once, so the operation is done when it is returned.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Only a DownloadHandlerAudioClip works here, unlike Unity's request, which takes any
            // handler.
            var handler = (DownloadHandlerAudioClip)downloadHandler;
            string path = handler.uri.Substring("file://".Length).TrimStart('/');
            if (!Path.IsPathRooted(path)) path = "/" + path;
            try
            {
                handler.clip = AudioClip.Read(path);
                result = Result.Success;
            }
            catch (Exception e) { result = Result.DataProcessingError; error = e.Message; }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest { downloadHandler = new DownloadHandlerAudioClip(uri) };
    }
}
