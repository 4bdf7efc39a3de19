/*
 * Stand-in for Unity's built-in parts that the plug-in uses (UnityEngine, .Rendering,
 * .Networking, .AI): renderers and materials with no drawing, a camera that projects points,
 * audio that plays nothing, box-collider rays, a navmesh of walkable rectangles, and the web
 * request that loads an Ogg Vorbis clip. The image size and the clip length are read from the
 * files with StbImageSharp and NVorbis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        Material _material;

        // As in Unity, the first use makes a copy that belongs to this renderer alone.
        public Material material => _material ??= sharedMaterial == null ? null : new Material(sharedMaterial);
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class Material : Object
    {
        public Texture2D mainTexture;
        public Color color = Color.white;

        public Material(Shader shader) => name = shader?.name;
        public Material(Material source) : this((Shader)null) => (name, mainTexture, color) = (source.name, source.mainTexture, source.color);
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader with the asked name, where Unity returns null for a shader
        /// it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => (this.width, this.height) = (width, height);

        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Only the width and height are taken from the image and the texture keeps no pixels,
        /// whereas Unity loads the pixels into it.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                StbImageSharp.ImageResult image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                (tex.width, tex.height) = (image.Width, image.Height);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float aspect = 16f / 9f;

        /// <summary>
        /// Picks the first enabled live camera without the MainCamera tag check that Unity makes.
        /// </summary>
        public static Camera main => Engine.Live<Camera>().FirstOrDefault(c => c.enabled);

        // x and y run 0 to 1 across the view, z is the depth in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tan = (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            return new Vector3(0.5f + p.x / (p.z * tan * aspect) * 0.5f, 0.5f + p.y / (p.z * tan) * 0.5f, p.z);
        }
    }

    public class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public enum AudioType { OGGVORBIS }
    public enum AudioRolloffMode { Logarithmic, Linear }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, maxDistance = 500f;
        public AudioRolloffMode rolloffMode;

        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying turns true and never back to false, where Unity clears it once the clip has
        /// finished.
        /// </summary>
        public void Play() => isPlaying = true;
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    // Never hit by a ray here.
    public class MeshCollider : Collider { }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        // Where the ray first enters the world box (rotation ignored); a ray starting inside does
        // not hit it.
        internal bool Hit(Vector3 origin, Vector3 dir, out float distance)
        {
            Vector3 c = transform.TransformPoint(center), half = Vector3.Scale(transform.lossyScale, size) * 0.5f;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float lo = c[i] - Math.Abs(half[i]), hi = c[i] + Math.Abs(half[i]);
                if (Math.Abs(dir[i]) < 1e-7f)
                {
                    if (origin[i] < lo || origin[i] > hi) far = float.NegativeInfinity;
                    continue;
                }
                float t1 = (lo - origin[i]) / dir[i], t2 = (hi - origin[i]) / dir[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            distance = near;
            return near > 0f && near <= far;
        }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
    }

    public struct ContactPoint
    {
        public Vector3 normal;
    }

    public class Collision
    {
        public Vector3 relativeVelocity;
        public Collider collider;
        public ContactPoint[] contacts = new ContactPoint[0];

        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int index) => contacts[index];
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public float distance;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        public const int AllLayers = ~0;

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 dir = direction.normalized;
            List<RaycastHit> hits = new List<RaycastHit>();
            // layerMask is ignored here, while Unity tests only colliders on layers in the mask.
            foreach (BoxCollider box in Engine.Live<BoxCollider>())
                if (box.enabled && !(box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) &&
                    box.Hit(origin, dir, out float d) && d <= maxDistance)
                    hits.Add(new RaycastHit { collider = box, distance = d, point = origin + dir * d });
            return hits.ToArray();
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo)
        {
            RaycastHit[] hits = RaycastAll(start, end - start, (end - start).magnitude);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // The level's walkable rectangles: a floor height and the x and z ranges, set by Host.
        internal static readonly List<(Vector3 min, Vector3 max)> Areas = new List<(Vector3, Vector3)>();

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = float.PositiveInfinity;
            // areaMask is ignored and every rectangle is searched, where Unity keeps only the
            // areas in the mask.
            foreach ((Vector3 min, Vector3 max) in Areas)
            {
                Vector3 p = Vector3.Max(min, Vector3.Min(max, sourcePosition));
                float d = Vector3.Distance(p, sourcePosition);
                if (d <= maxDistance && d < best)
                {
                    best = d;
                    hit.position = p;
                }
            }
            return best <= maxDistance;
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        readonly string _uri;
        internal AudioClip clip;

        internal UnityWebRequest(string uri) => _uri = uri;

        public Result result { get; private set; }
        public string error { get; private set; }

        // Reads the whole file at once; the clip's length comes from the Vorbis stream.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // The request is complete before this returns, so result is never InProgress, unlike
            // Unity, where it finishes later; the URI must name a local file.
            try
            {
                using (NVorbis.VorbisReader reader = new NVorbis.VorbisReader(new Uri(_uri).LocalPath))
                    clip = new AudioClip { length = (float)reader.TotalTime.TotalSeconds };
                result = Result.Success;
            }
            catch (Exception e)
            {
                result = Result.DataProcessingError;
                error = e.Message;
            }
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// audioType is ignored and every file is read as Ogg Vorbis.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
