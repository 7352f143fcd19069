// A plain stand-in of the Unity engine, written from what src/ZENLANOR_2DReflections.cs, the example
// and the tests call. It keeps a scene of game objects, computes transforms and camera projections and
// sends the messages that Unity sends while a camera renders; it draws no pixels.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteAlways : Attribute
    {
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum DepthTextureMode { None = 0, Depth = 1 }
    public enum ColorSpace { Gamma = 0, Linear = 1 }

    public record struct Vector2(float x, float y)
    {
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    }

    public record struct Vector4(float x, float y, float z, float w)
    {
        public static Vector4 zero => new Vector4(0, 0, 0, 0);
        public static implicit operator Vector4(Vector2 v) => new Vector4(v.x, v.y, 0, 0);
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color white => new Color(1, 1, 1, 1);
        public static Color green => new Color(0, 1, 0, 1);
        public static Color blue => new Color(0, 0, 1, 1);
        public static Color red => new Color(1, 0, 0, 1);
        public static Color clear => new Color(0, 0, 0, 0);
    }

    public record struct Quaternion(float x, float y, float z, float w)
    {
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            float half = angle * Mathf.Deg2Rad / 2;
            float scale = MathF.Sin(half) / MathF.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z);
            return new Quaternion(axis.x * scale, axis.y * scale, axis.z * scale, MathF.Cos(half));
        }

        // Unity turns about z first, then x, then y.
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, new Vector3(0, 1, 0)) * AngleAxis(x, new Vector3(1, 0, 0)) * AngleAxis(z, Vector3.forward);

        /// <summary>
        /// Gives the conjugate, as Unity's Quaternion.Inverse does, so it inverts only rotations of
        /// unit length.
        /// </summary>
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion turned = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new Vector3(turned.x, turned.y, turned.z);
        }

        // The angles of Euler, each from 0 to 360.
        public Vector3 eulerAngles
        {
            get
            {
                float pitch = MathF.Asin(Math.Clamp(2 * (w * x - y * z), -1, 1));
                float yaw = MathF.Atan2(2 * (x * z + w * y), 1 - 2 * (x * x + y * y));
                float roll = MathF.Atan2(2 * (x * y + w * z), 1 - 2 * (x * x + z * z));
                return new Vector3(Degrees(pitch), Degrees(yaw), Degrees(roll));
            }
        }

        static float Degrees(float radians) => (radians / Mathf.Deg2Rad % 360 + 360) % 360;
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180;

        public static float Clamp(float value, float min, float max)
        {
            if (value < min)
            {
                return min;
            }
            return value > max ? max : value;
        }
    }

    public struct Bounds
    {
        public Vector3 min;
        public Vector3 max;
    }

    public struct LayerMask
    {
        int m_Mask;

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
    }

    public class Object
    {
        static int lastInstanceID;
        readonly int instanceID = ++lastInstanceID;
        bool destroyed;

        public virtual string name { get; set; }
        public HideFlags hideFlags;

        public int GetInstanceID() => instanceID;

        // False for null and for an object that was destroyed, as in Unity.
        public static implicit operator bool(Object exists) => exists != null && !exists.destroyed;

        public static void DestroyImmediate(Object obj)
        {
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                GameObject.scene.Remove(gameObject);
                gameObject.components.ForEach(component => component.destroyed = true);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public string tag = "Untagged";
        public int layer;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            foreach (Type type in components)
            {
                AddComponent(type);
            }
            scene.Add(this);
        }

        public Transform transform { get; }

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public static GameObject Find(string name) => scene.Find(gameObject => gameObject.name == name);

        // Calls the method of that name, public or not, on every script of this object.
        public void SendMessage(string methodName)
        {
            foreach (MonoBehaviour behaviour in components.OfType<MonoBehaviour>().ToArray())
            {
                MethodInfo method = behaviour.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                // A name that no script defines is skipped silently here. Unity's SendMessage,
                // with its default options, logs an error when nothing receives the message.
                method?.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    // Without parents: the local values are the world's.
    public sealed class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1, 1, 1);

        Transform()
        {
        }

        public Vector3 lossyScale => localScale;
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 position) => this.position + rotation * Vector3.Scale(localScale, position);

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (position - this.position);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion turn = Quaternion.AngleAxis(angle, axis);
            position = point + turn * (position - point);
            rotation = turn * rotation;
        }
    }

    public sealed class Camera : Behaviour
    {
        public CameraType cameraType = CameraType.Game;
        public bool orthographic;
        public float orthographicSize = 5;
        public float fieldOfView = 60;
        public float depth;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0);
        public DepthTextureMode depthTextureMode;
        public bool allowHDR = true;
        public bool allowMSAA = true;
        public RenderTexture targetTexture;
        float? fixedAspect;

        public static Camera current { get; private set; }
        public static Camera main => Resources.FindObjectsOfTypeAll<Camera>().FirstOrDefault(camera => camera.enabled && camera.gameObject.tag == "MainCamera");

        // The screen's width over its height until set.
        public float aspect
        {
            get => fixedAspect ?? (float)Screen.width / Screen.height;
            set => fixedAspect = value;
        }

        // A viewport point's z is its distance in front of the camera.
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Vector2 half = HalfView(position.z);
            return transform.position + transform.rotation * new Vector3((position.x * 2 - 1) * half.x, (position.y * 2 - 1) * half.y, position.z);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            Vector2 half = HalfView(local.z);
            return new Vector3((local.x / half.x + 1) / 2, (local.y / half.y + 1) / 2, local.z);
        }

        // Half the width and height of the view at that distance.
        Vector2 HalfView(float distance)
        {
            float half = orthographic ? orthographicSize : distance * MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2);
            return new Vector2(half * aspect, half);
        }

        // Draws nothing: with this camera as Camera.current it raises the pipeline's
        // beginCameraRendering, then sends OnWillRenderObject to each renderer's object on a
        // layer that it culls in.
        public void Render()
        {
            Camera previous = current;
            current = this;
            RenderPipelineManager.BeginCameraRendering(this);
            foreach (Renderer renderer in Resources.FindObjectsOfTypeAll<Renderer>())
            {
                if (renderer && (cullingMask & 1 << renderer.gameObject.layer) != 0)
                {
                    renderer.gameObject.SendMessage("OnWillRenderObject");
                }
            }
            current = previous;
        }

        /// <summary>
        /// The shader and replacement tag are ignored, so this renders exactly as Render does.
        /// Unity instead draws each object with the replacement shader that matches its tag.
        /// </summary>
        public void RenderWithShader(Shader shader, string replacementTag)
        {
            Render();
        }
    }

    // Drawn as a unit quad in its object's XY plane.
    public class Renderer : Component
    {
        readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        public Material sharedMaterial;

        public Bounds bounds
        {
            get
            {
                Vector3[] corners = new[] { -0.5f, 0.5f }.SelectMany(x => new[] { -0.5f, 0.5f }, (x, y) => transform.TransformPoint(new Vector3(x, y, 0))).ToArray();
                return new Bounds
                {
                    min = new Vector3(corners.Min(c => c.x), corners.Min(c => c.y), corners.Min(c => c.z)),
                    max = new Vector3(corners.Max(c => c.x), corners.Max(c => c.y), corners.Max(c => c.z))
                };
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            this.properties.CopyTo(properties);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.CopyTo(this.properties);
        }
    }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void SetFloat(string name, float value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public float GetFloat(string name) => Get<float>(name);
        public Texture GetTexture(string name) => Get<Texture>(name);
        public Vector4 GetVector(string name) => Get<Vector4>(name);
        public Color GetColor(string name) => Get<Color>(name);

        internal bool Has(string name) => values.ContainsKey(name);

        internal void CopyTo(MaterialPropertyBlock target)
        {
            target.values.Clear();
            foreach (KeyValuePair<string, object> pair in values)
            {
                target.values.Add(pair.Key, pair.Value);
            }
        }

        T Get<T>(string name) => values.TryGetValue(name, out object value) ? (T)value : default;
    }

    // Holds the values set on it; it has a property once a value is set for it. No shader runs here.
    public class Material : Object
    {
        readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();

        /// <summary>
        /// The shader argument is dropped. In Unity the material takes that shader and has every
        /// property the shader declares, set or not.
        /// </summary>
        public Material(Shader shader)
        {
        }

        public bool HasProperty(string name) => properties.Has(name);
        public void SetFloat(string name, float value) => properties.SetFloat(name, value);
        public void SetTexture(string name, Texture value) => properties.SetTexture(name, value);
        public float GetFloat(string name) => properties.GetFloat(name);
        public Texture GetTexture(string name) => properties.GetTexture(name);
    }

    public sealed class Shader : Object
    {
        Shader()
        {
        }

        // No shader is compiled here: any name gives a shader of that name.
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Texture : Object
    {
        public int width;
        public int height;
    }

    public sealed class Texture2D : Texture
    {
        public static Texture2D blackTexture { get; } = new Texture2D { width = 4, height = 4 };
    }

    public sealed class RenderTexture : Texture
    {
        static readonly List<RenderTexture> released = new List<RenderTexture>();
        public int depth;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }

        // A released texture of the same size is handed out again before a new one is made.
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer)
        {
            RenderTexture texture = released.Find(t => t.width == width && t.height == height && t.depth == depthBuffer) ?? new RenderTexture(width, height, depthBuffer);
            released.Remove(texture);
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (!released.Contains(temp))
            {
                released.Add(temp);
            }
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Both Blit overloads are empty, so no texture is ever written. Unity copies the source
        /// into the destination, through the given material's shader in the second form.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
        }

        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
        }
    }

    public static class GL
    {
        public static bool sRGBWrite { get; set; }
    }

    public static class QualitySettings
    {
        /// <summary>
        /// Always Gamma here. Unity reports the colour space set for the project, which can be
        /// Linear.
        /// </summary>
        public static ColorSpace activeColorSpace { get; } = ColorSpace.Gamma;
    }

    public static class Screen
    {
        public static int width { get; private set; }
        public static int height { get; private set; }

        /// <summary>
        /// The fullscreen flag is ignored, and width and height change at once.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class Application
    {
        // Set by the host: false, as in the editor, until the game plays.
        public static bool isPlaying { get; set; }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        // Each line drawn, with its colour, kept for the host to read; Unity shows them in the scene view.
        public static readonly List<(Color color, Vector3 from, Vector3 to)> drawnLines = new List<(Color, Vector3, Vector3)>();

        public static void DrawLine(Vector3 from, Vector3 to)
        {
            drawnLines.Add((color, from, to));
        }
    }

    public static class Resources
    {
        // Every game object and component in the scene, hidden ones too, of that type.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => GameObject.scene.SelectMany(gameObject => gameObject.components.Prepend<Object>(gameObject)).OfType<T>().ToArray();
    }
}
