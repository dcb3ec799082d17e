// Stand-in for the Unity engine (not rebuilt; it plays no sound): live objects found by name,
// components with Awake, an AudioSource that only keeps its state, and the file:// request that
// loads a WAV file into an AudioClip from its RIFF header.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
        private bool destroyed;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a, b) || (ReferenceEquals(a, null) || a.destroyed) && (ReferenceEquals(b, null) || b.destroyed);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Empty in this stub, while Unity keeps the target alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Destruction here happens at once, while Unity defers Destroy until the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            if (obj is GameObject go)
            {
                GameObject.live.Remove(go);
                go.components.ForEach(c => c.destroyed = true);
            }
        }
    }

    public class Component : Object { }

    public class MonoBehaviour : Component { }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            live.Add(this);
        }

        public static GameObject Find(string name) => live.Find(go => go.name == name);

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            components.Add(component);
            // Only Awake is called, and only if it is declared on T itself. Unity also runs
            // OnEnable and later Start.
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() where T : Component => (T)components.Find(c => c is T);
    }

    public static class Time
    {
        // Seconds since the last frame; the host sets it each frame.
        public static float deltaTime { get; set; }
    }

    public enum AudioType { WAV }

    public enum AudioDataLoadState { Unloaded, Loaded }

    public class AudioClip : Object
    {
        public float length { get; internal set; }
        public int channels { get; internal set; }
        public AudioDataLoadState loadState { get; internal set; }
    }

    public class AudioSource : Component
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public bool isPlaying { get; private set; }

        /// <summary>
        /// In this stub, isPlaying stays true until Stop is called, even for an unlooped clip. In
        /// Unity it turns false when the clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError }

        public string url { get; }
        public DownloadHandler downloadHandler { get; }
        public bool isDone { get; private set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        public UnityWebRequest(string url, DownloadHandler downloadHandler)
        {
            this.url = url;
            this.downloadHandler = downloadHandler;
        }

        // Reads the file that the file:// address names; done at once.
        public void SendWebRequest()
        {
            try
            {
                downloadHandler.data = File.ReadAllBytes(new Uri(url).LocalPath);
                result = Result.Success;
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e.Message;
            }
            isDone = true;
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// The audioType argument is ignored here, and every file is decoded as WAV. Unity uses
        /// audioType to choose the decoder.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, new DownloadHandlerAudioClip());
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        /// <summary>
        /// This property has no effect in the stub. In Unity it makes the clip stream its data
        /// instead of decoding it all up front.
        /// </summary>
        public bool streamAudio { get; set; }

        // Decodes the RIFF WAVE header; anything else gives no clip.
        public static AudioClip GetContent(UnityWebRequest www)
        {
            byte[] b = www.downloadHandler.data;
            if (b == null || b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
                return null;
            int channels = 0, rate = 0, bits = 0;
            for (int pos = 12; pos + 8 <= b.Length; )
            {
                string id = Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                if (id == "fmt " && pos + 24 <= b.Length)
                {
                    channels = BitConverter.ToInt16(b, pos + 10);
                    rate = BitConverter.ToInt32(b, pos + 12);
                    bits = BitConverter.ToInt16(b, pos + 22);
                }
                else if (id == "data" && channels > 0 && rate > 0 && bits > 0)
                {
                    return new AudioClip
                    {
                        name = Path.GetFileNameWithoutExtension(new Uri(www.url).LocalPath),
                        channels = channels,
                        length = (float)size / (rate * channels * (bits / 8)),
                        loadState = AudioDataLoadState.Loaded,
                    };
                }
                pos += 8 + size + (size & 1);
            }
            return null;
        }
    }
}
