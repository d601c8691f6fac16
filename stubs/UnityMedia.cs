// Stand-in for the Unity engine's audio, file requests, textures, materials, renderers, cameras,
// physics and animation, written from what the add-on calls. Nothing is heard or drawn: audio
// sources keep their settings and play state, files are read for real, cameras project for real,
// and the stand-in scene has no colliders for rays to hit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum AudioType { MPEG }
    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        /// <summary>A clip from MPEG audio bytes: its length follows from the first frame's bit rate.</summary>
        internal static AudioClip FromMpeg(string name, byte[] data)
        {
            int offset = 0;
            // An ID3v2 tag before the audio gives its size as four 7-bit bytes.
            if (data.Length > 10 && data[0] == 'I' && data[1] == 'D' && data[2] == '3')
                offset = 10 + (data[6] << 21 | data[7] << 14 | data[8] << 7 | data[9]);
            for (; offset + 4 <= data.Length; offset++)
            {
                if (data[offset] != 0xFF || (data[offset + 1] & 0xE0) != 0xE0) continue;
                int version = (data[offset + 1] >> 3) & 3, layer = (data[offset + 1] >> 1) & 3;
                int bitRateIndex = data[offset + 2] >> 4;
                if (layer != 1 || version == 1 || bitRateIndex == 0 || bitRateIndex == 15) continue;
                int[] kilobits = version == 3
                    ? new[] { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 }
                    : new[] { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 };
                // Assumes every frame has the first frame's bit rate: 160000 bytes from that frame
                // on at 128 kilobits per second give 160000 * 8 / 128000 = 10 seconds, unlike
                // Unity, where length is the clip's real duration.
                return new AudioClip { name = name, length = (data.Length - offset) * 8f / (kilobits[bitRateIndex] * 1000f) };
            }
            return null;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public AudioRolloffMode rolloffMode;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public float volume = 1f;
        public float time;
        public bool isPlaying { get; private set; }

        public void Play()
        {
            if (clip == null) return;
            isPlaying = true;
        }

        public void Pause() { isPlaying = false; }

        public void Stop()
        {
            isPlaying = false;
            time = 0f;
        }

        /// <summary>Host side: plays on for the given time; a source that does not loop stops at its clip's end.</summary>
        internal void Advance(float seconds)
        {
            if (!isPlaying) return;
            time += seconds;
            if (time < clip.length) return;
            if (loop) time %= Math.Max(clip.length, 1e-3f);
            else Stop();
        }
    }

    /// <summary>A request for a file on this machine, by file URL or plain path; it completes at once.</summary>
    public class WWW : IDisposable
    {
        readonly string fileName;

        public WWW(string url)
        {
            string path = url;
            if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                path = "/" + url.Substring(5).TrimStart('/');
                if (Path.DirectorySeparatorChar == '\\') path = path.Substring(1);
                path = Uri.UnescapeDataString(path);
            }
            else if (url.Contains("://"))
            {
                // Any other scheme fails with this error and no bytes, unlike Unity's WWW, which
                // would download it.
                error = "no network here: " + url;
                return;
            }
            fileName = Path.GetFileName(path);
            if (File.Exists(path)) bytes = File.ReadAllBytes(path);
            else error = "Couldn't open file " + path;
        }

        public string error { get; }
        public byte[] bytes { get; }
        /// <summary>
        /// Always true, since the file is read in the constructor; in Unity a request may take
        /// frames to finish.
        /// </summary>
        public bool isDone => true;
        public Texture2D texture
        {
            get
            {
                Texture2D loaded = new Texture2D(2, 2) { name = fileName };
                return bytes != null && loaded.LoadImage(bytes, false) ? loaded : null;
            }
        }
        public AudioClip GetAudioClip(bool threeD, bool stream) => bytes == null ? null : AudioClip.FromMpeg(fileName, bytes);
        public AudioClip GetAudioClip(bool threeD, bool stream, AudioType audioType) => GetAudioClip(threeD, stream);
        public void Dispose() { }
    }

    public enum TextureFormat { RGBA32 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); }

        void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            pixels = new Color[newWidth * newHeight];
        }

        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors) { pixels = (Color[])colors.Clone(); }
        public void Apply() { }

        /// <summary>Takes the size from a PNG header; the pixels start blank (they are not decoded).</summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24) return false;
            // Only PNG data loads here; JPEG bytes, which Unity also decodes, give false.
            for (int i = 0; i < signature.Length; i++) if (data[i] != signature[i]) return false;
            Resize(data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19], data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23]);
            return true;
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader with that name, unlike Unity, which returns null for a name
        /// it can't find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color> { { "_Color", Color.white } };

        public Material(Shader shader) { this.shader = shader; }
        public Shader shader;
        public Texture mainTexture;
        public Color color { get { return colors["_Color"]; } set { colors["_Color"] = value; } }
        /// <summary>
        /// True only for _Color and for names set through SetColor, not for the properties of the
        /// shader as in Unity.
        /// </summary>
        public bool HasProperty(string name) => colors.ContainsKey(name);
        public void SetColor(string name, Color value) { colors[name] = value; }
        public void DisableKeyword(string keyword) { }
    }

    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        public bool enabled = true;
        public bool receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;

        /// <summary>A unit cube placed by the transform.</summary>
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
        public Material material
        {
            get { return shared.Length > 0 ? shared[0] : null; }
            set { shared = new[] { value }; }
        }
        public Material[] materials => (Material[])shared.Clone();
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = new Transform[0];
        public bool updateWhenOffscreen;

        internal override void Remap(Func<Object, Object> map)
        {
            bones = Array.ConvertAll(bones, bone => (Transform)map(bone));
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;

        /// <summary>The first live camera of the scene.</summary>
        public static Camera main => FindObjectsOfType<Camera>() is Camera[] cameras && cameras.Length > 0 ? cameras[0] : null;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight = Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f) * local.z;
            float halfWidth = halfHeight * Screen.width / Screen.height;
            return new Vector3(0.5f + 0.5f * local.x / halfWidth, 0.5f + 0.5f * local.y / halfHeight, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 viewport = WorldToViewportPoint(position);
            return new Vector3(viewport.x * Screen.width, viewport.y * Screen.height, viewport.z);
        }
    }

    public enum QueryTriggerInteraction { Ignore }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Vector3 point;
    }

    public static class Physics
    {
        /// <summary>The stand-in scene has no colliders, so a ray hits nothing.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) => new RaycastHit[0];
    }

    public class Collider : Component { }
    public class Rigidbody : Component { }

    public class Animator : Behaviour
    {
        public float speed = 1f;
    }

    public enum WrapMode { Default, Loop }

    public class AnimationState
    {
        public string name;
        public WrapMode wrapMode;
        public float speed = 1f;
        public float time;
        public float length;
    }

    public class Animation : Behaviour, IEnumerable
    {
        readonly List<AnimationState> states = new List<AnimationState>();
        string playing;

        public AnimationState this[string name] => states.Find(s => s.name == name);
        public bool IsPlaying(string name) => playing == name;
        public bool Play(string name)
        {
            if (this[name] == null) return false;
            playing = name;
            return true;
        }
        /// <summary>
        /// Switches at once and ignores fadeLength, unlike Unity, which blends over that time.
        /// </summary>
        public void CrossFade(string name, float fadeLength) { Play(name); }
        public IEnumerator GetEnumerator() => states.GetEnumerator();
    }

    public static class RenderSettings
    {
        public static bool fog = true;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
