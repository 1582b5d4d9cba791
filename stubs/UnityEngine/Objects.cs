// Stand-in for the Unity engine's scene objects (UnityEngine): no renderer, physics or audio device.
// Objects keep what is set on them (positions, scales, colours, line points, the clip played) so the
// stand-in host can show them. Only the members that GhostBuster and the host call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity's Destroy does nothing when the object is already destroyed; here a second Destroy of
    /// the same object also returns at once, and a Transform is never removed from its GameObject's
    /// component list.
    /// </summary>
    public class Object
    {
        private bool _destroyed;

        public string name { get; set; }

        /// <summary>Destroys at once (the engine waits for the end of the frame).</summary>
        public static void Destroy(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj._destroyed) return;
            obj._destroyed = true;
            if (obj is GameObject go)
            {
                GameObject.Live.Remove(go);
                foreach (var c in go.Components.ToArray()) Destroy(c);
                foreach (var child in go.transform.Children.ToArray()) Destroy(child.gameObject);
                go.transform.SetParent(null, true);
            }
            else if (obj is Component comp && !(comp is Transform))
            {
                comp.gameObject.Components.Remove(comp);
            }
        }

        /// <summary>
        /// Empty here, while in Unity this keeps the target from being destroyed when a new scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a._destroyed;
            bool bNull = ReferenceEquals(b, null) || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();
    }

    public enum PrimitiveType { Sphere, Cylinder }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        /// <summary>Every GameObject that is not destroyed, in the order made.</summary>
        public static IReadOnlyList<GameObject> All => Live;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            Live.Add(this);
        }

        public Transform transform { get; }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<Collider>();
            go.AddComponent<MeshRenderer>();
            return go;
        }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.Attach(this);
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in Components)
                if (c is T t) return t;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;

        internal void Attach(GameObject go)
        {
            gameObject = go;
            name = go.name;
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        public Vector3 position
        {
            // Only the parent's own localScale scales the offset, not the combined scale of every
            // ancestor as in Unity, so positions under two or more scaled parents differ from the
            // engine's.
            get => parent == null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.localScale, localPosition);
            set => localPosition = parent == null ? value : Unscale(Inverse(parent.rotation) * (value - parent.position), parent.localScale);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : Multiply(parent.rotation, localRotation);
            set => localRotation = parent == null ? value : Multiply(Inverse(parent.rotation), value);
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        private static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        private static Quaternion Multiply(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        private static Vector3 Unscale(Vector3 v, Vector3 s) =>
            new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);
    }

    public class Collider : Component { }

    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public sealed class Shader : Object
    {
        /// <summary>Every shader name is found: the stand-in has no shader library to miss one in.</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, int> _ints = new Dictionary<string, int>();

        public Material(Shader shader) { this.shader = shader; name = shader?.name; }

        public Shader shader { get; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        /// <summary>
        /// Always true in this stub; Unity answers true only when the material's shader has the
        /// named property.
        /// </summary>
        public bool HasProperty(string property) => true;
        public void SetColor(string property, Color value) => _colors[property] = value;
        public Color GetColor(string property) => _colors.TryGetValue(property, out var c) ? c : Color.white;
        public void SetInt(string property, int value) => _ints[property] = value;
    }

    public class Renderer : Component
    {
        private Material _material;

        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get => _material; set => _material = value; }

        /// <summary>This renderer's own material, made on first use.</summary>
        public Material material
        {
            // Unity's material getter makes and keeps a copy of the shared material on first read;
            // here one stored instance serves both properties, so a change made through material
            // also shows through sharedMaterial.
            get => _material ??= new Material(Shader.Find("Standard"));
            set => _material = value;
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _points = new Vector3[0];

        public int positionCount { get => _points.Length; set => Array.Resize(ref _points, value); }
        public bool useWorldSpace { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public void SetPosition(int index, Vector3 position) => _points[index] = position;
        public Vector3 GetPosition(int index) => _points[index];
    }

    public sealed class AudioClip : Object
    {
        private float[] _data;

        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, frequency = frequency, _data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples, Math.Min(data.Length, _data.Length - offsetSamples));
            return true;
        }
    }

    /// <summary>No sound device: each clip played is printed and kept.</summary>
    public sealed class AudioSource : Component
    {
        public float spatialBlend { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public AudioClip lastClip { get; private set; }
        public float lastVolume { get; private set; }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            lastClip = clip;
            lastVolume = volumeScale;
            Console.WriteLine("[sound] " + clip.name + " (" + clip.length.ToString("0.00") + " s) at volume " + volumeScale.ToString("0.00"));
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
