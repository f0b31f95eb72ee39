// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Transform, MonoBehaviour),
// its clock and the plain assets the KERNEL mod touches (Sprite, Texture2D, TextAsset, Material). Objects live in
// one scene; KspHost.Engine runs the MonoBehaviour messages frame by frame. RectTransforms are laid out from their
// anchors, unrotated and unscaled, with world space as screen pixels (an overlay canvas). Nothing is drawn; a
// blit copies pixels on the CPU, nearest first.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KspHost;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        internal bool Destroyed;

        public virtual string name { get; set; }

        public HideFlags hideFlags { get; set; }

        static bool Alive(Object o) => o is not null && !o.Destroyed;

        public static bool operator ==(Object a, Object b) =>
            Alive(a) || Alive(b) ? ReferenceEquals(a, b) && Alive(a) : true;

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => Alive(o);

        public override string ToString() => name;

        /// <summary>Copies the object's GameObject with its children and components, like Unity: the copy is
        /// named "(Clone)", references inside the copied tree point at the copies, runtime listeners are dropped.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var copies = new Dictionary<Object, Object>();
            var copy = Copy(source, parent, copies);
            copy.name = source.name + "(Clone)";
            foreach (var component in copies.Values.OfType<Component>().Where(c => c is not Transform))
                Remap(component, copies);
            copy.UpdateActivation();
            return (T)copies[original];
        }

        static GameObject Copy(GameObject source, Transform parent, Dictionary<Object, Object> copies)
        {
            var copy = (GameObject)source.MemberwiseClone();
            copy.Components = new List<Component>();
            Engine.Objects.Add(copy);
            copies[source] = copy;
            foreach (var component in source.Components)
            {
                var clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                clone.ResetMessages();
                copy.Components.Add(clone);
                copies[component] = clone;
            }
            copy.transform.Children = new List<Transform>();
            copy.transform.ParentTransform = null;
            copy.transform.SetParent(parent);
            foreach (var child in source.transform.Children)
                Copy(child.gameObject, copy.transform, copies);
            return copy;
        }

        static void Remap(Component component, Dictionary<Object, Object> copies)
        {
            for (var type = component.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(component);
                    if (value is Object o && copies.TryGetValue(o, out var copy))
                        field.SetValue(component, copy);
                    else if (value is Events.UnityEventBase)
                        field.SetValue(component, Activator.CreateInstance(value.GetType()));
                    else if (value is Array array)
                        field.SetValue(component, array.Clone());
                    else if (value is IList list)
                        field.SetValue(component, Activator.CreateInstance(value.GetType(), list));
                }
            }
        }

        /// <summary>
        /// Destruction happens at once in this stub: OnDisable and OnDestroy run and the object
        /// compares equal to null before Destroy returns, unlike Unity, which defers the
        /// destruction of the object until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.Children.ToList())
                    DestroyImmediate(child.gameObject);
                foreach (var component in gameObject.Components.ToList())
                    component.Remove();
                gameObject.transform.SetParent(null);
                Engine.Objects.Remove(gameObject);
            }
            else if (obj is Component component)
            {
                component.Remove();
                component.gameObject.Components.Remove(component);
            }
            obj.Destroyed = true;
        }

        /// <summary>
        /// Empty in this stub, since there is only one scene and nothing is unloaded; in Unity this
        /// keeps the root object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        internal List<Component> Components = new();

        public GameObject(string name) : this(name, typeof(Transform)) { }

        /// <summary>A RectTransform among the types makes it the object's transform, as in Unity.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var transformType = components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform);
            Components.Add((Component)Activator.CreateInstance(transformType));
            Components[0].gameObject = this;
            Engine.Objects.Add(this);
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
                AddComponent(type);
        }

        public Transform transform => (Transform)Components[0];

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            activeSelf = value;
            UpdateActivation();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            Components.Add(component);
            (component as Behaviour)?.UpdateMessages();
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        /// <summary>Finds an active object by name, or by a path of names from a scene root when it holds a '/'.</summary>
        public static GameObject Find(string name)
        {
            var roots = Engine.Objects.Where(o => o.transform.parent == null && o.activeSelf);
            if (!name.Contains('/'))
                return Engine.Objects.FirstOrDefault(o => o.name == name && o.activeInHierarchy);
            var parts = name.Split(new[] { '/' }, 2);
            var found = roots.FirstOrDefault(o => o.name == parts[0])?.transform.Find(parts[1]);
            return found != null && found.gameObject.activeInHierarchy ? found.gameObject : null;
        }

        internal void UpdateActivation()
        {
            foreach (var behaviour in Components.OfType<Behaviour>().ToList())
                behaviour.UpdateMessages();
            foreach (var child in transform.Children.ToList())
                child.gameObject.UpdateActivation();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is { } found)
                    return found;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.Components.OfType<T>());
                foreach (var child in t.Children) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }

        internal virtual void ResetMessages() { }

        internal virtual void Remove() => Destroyed = true;
    }

    public class Behaviour : Component
    {
        bool _awake, _enabledSent;
        internal bool Started;
        internal IEnumerator Coroutine;

        internal bool IsActiveAndEnabled => !Destroyed && gameObject.activeInHierarchy;

        internal override void ResetMessages() => _awake = _enabledSent = Started = false;

        /// <summary>Sends Awake, OnEnable and OnDisable as the object's active state asks.</summary>
        internal void UpdateMessages()
        {
            if (!gameObject.activeInHierarchy) { if (_enabledSent) { _enabledSent = false; Engine.Send(this, "OnDisable"); } return; }
            if (!_awake) { _awake = true; Engine.Send(this, "Awake"); }
            if (!_enabledSent && !Destroyed) { _enabledSent = true; Engine.Send(this, "OnEnable"); }
        }

        internal override void Remove()
        {
            if (_enabledSent) Engine.Send(this, "OnDisable");
            if (_awake) Engine.Send(this, "OnDestroy");
            base.Remove();
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component, IEnumerable
    {
        internal List<Transform> Children = new();
        internal Transform ParentTransform;

        public Transform parent => ParentTransform;

        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform newParent)
        {
            ParentTransform?.Children.Remove(this);
            ParentTransform = newParent;
            newParent?.Children.Add(this);
        }

        /// <summary>A descendant by a path of child names.</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
                if ((t = t?.Children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }

        public int GetSiblingIndex() => ParentTransform?.Children.IndexOf(this) ?? 0;

        public void SetSiblingIndex(int index)
        {
            if (ParentTransform == null) return;
            ParentTransform.Children.Remove(this);
            ParentTransform.Children.Insert(Math.Min(index, ParentTransform.Children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        /// <summary>Where the object sits in its parent's space: a plain transform sits on its parent.</summary>
        internal virtual Vector2 LocalPosition => default;

        internal Vector2 Position => (parent?.Position ?? default) + LocalPosition;

        public Vector3 TransformPoint(Vector3 position) => new(position.x + Position.x, position.y + Position.y, position.z);

        public Vector3 InverseTransformPoint(Vector3 position) => new(position.x - Position.x, position.y - Position.y, position.z);
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);

        /// <summary>The lower left corner from the lower left anchor.</summary>
        public Vector2 offsetMin => anchoredPosition - Scale(sizeDelta, pivot);

        /// <summary>Around the pivot: the anchors' share of the parent's rect, grown by sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                var size = Scale(ParentRect.size, anchorMax - anchorMin) + sizeDelta;
                return new(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        Rect ParentRect => parent is RectTransform rectParent ? rectParent.rect : default;

        /// <summary>The pivot, at anchoredPosition from the point of the anchors that the pivot names.</summary>
        internal override Vector2 LocalPosition =>
            ParentRect.position + Scale(ParentRect.size, anchorMin + Scale(anchorMax - anchorMin, pivot)) + anchoredPosition;

        static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);

        /// <summary>Lower left, upper left, upper right, lower right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.x, r.y, 0));
            fourCornersArray[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0));
            fourCornersArray[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0));
            fourCornersArray[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0));
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1080 that tests may assign, whereas Unity's Screen.height is read-only and
        /// reports the real window or display height.
        /// </summary>
        public static int height { get; set; } = 1080;
    }

    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    /// <summary>Pixels held in memory, row by row from the bottom.</summary>
    public class Texture : Object
    {
        internal Color32[] Pixels;

        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        /// <summary>
        /// Always true in this stub; in Unity, readability depends on the texture's import
        /// settings.
        /// </summary>
        public bool isReadable => true;
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        internal void SetSize(int width, int height)
        {
            this.width = width;
            this.height = height;
            Pixels = new Color32[width * height];
        }
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// Format and mipChain are ignored here: pixels are always held as Color32 with no mip
        /// levels, whereas Unity allocates storage in the requested format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false) => SetSize(width, height);

        public void SetPixels32(Color32[] colors) => Pixels = (Color32[])colors.Clone();

        public Color32[] GetPixels32() => (Color32[])Pixels.Clone();

        /// <summary>
        /// Does nothing here because pixels already live only in memory; Unity's Apply uploads the
        /// CPU-side changes to the GPU.
        /// </summary>
        public void Apply() { }

        /// <summary>Copies the active render texture's pixels in the rect to the given place.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            for (var y = 0; y < (int)source.height; y++)
                for (var x = 0; x < (int)source.width; x++)
                    Pixels[(destY + y) * width + destX + x] = from.Pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// The rect and pivot are dropped in this stub, so the sprite always covers the whole
        /// texture; Unity's Sprite.Create uses them to define the sprite's area and pivot point.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) => this.text = text;

        public string text { get; }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        /// <summary>
        /// The depth buffer and format are ignored and a new texture is made on each call, whereas
        /// Unity hands out pooled render textures in the requested format.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            var texture = new RenderTexture();
            texture.SetSize(width, height);
            return texture;
        }

        /// <summary>
        /// Nothing is pooled or freed in this stub, whereas Unity returns the texture to its
        /// temporary pool.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        /// <summary>Scales the source's pixels to the destination's size, each from the nearest one.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (var y = 0; y < dest.height; y++)
                for (var x = 0; x < dest.width; x++)
                    dest.Pixels[y * dest.width + x] = source.Pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    /// <summary>A material's textures by property name.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, Texture> _textures = new();

        public bool HasProperty(string name) => _textures.ContainsKey(name);
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out var texture) ? texture : null;
        public void SetTexture(string name, Texture value) => _textures[name] = value;
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
    }

    public class Camera : Behaviour { }

    public class Canvas : Behaviour
    {
        /// <summary>
        /// Always returns the canvas itself, even when it is nested, whereas Unity returns the
        /// topmost canvas in the hierarchy.
        /// </summary>
        public Canvas rootCanvas => this;
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
    }

    public static class RectTransformUtility
    {
        /// <summary>The point in the rect's space; world space is the screen (no camera, an overlay canvas).</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            var local = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0));
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new(worldPoint.x, worldPoint.y);

        /// <summary>The reach of the transform's rect and its descendants' in its own space (max only).</summary>
        public static Bounds CalculateRelativeRectTransformBounds(Transform trans)
        {
            var corners = new Vector3[4];
            var max = new Vector3(float.MinValue, float.MinValue, 0);
            foreach (var rect in trans.GetComponentsInChildren<RectTransform>(true))
            {
                rect.GetWorldCorners(corners);
                var local = trans.InverseTransformPoint(corners[2]);
                max = new Vector3(Math.Max(max.x, local.x), Math.Max(max.y, local.y), 0);
            }
            // Only max is filled in this stub, so min and center stay at their defaults; Unity
            // computes the full bounds of all the corners.
            return new Bounds { max = max };
        }
    }
}
