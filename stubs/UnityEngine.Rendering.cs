// Stand-in for the Unity engine: renderers, meshes, materials, shaders, textures, the camera and
// the screen. Everything is kept so it can be read back; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }

        // Growing keeps the existing points; new ones start at the origin.
        public int positionCount
        {
            get { return points.Length; }
            set { Array.Resize(ref points, Math.Max(0, value)); }
        }

        // Out of range is ignored, as Unity only logs it.
        public void SetPosition(int index, Vector3 position)
        {
            if (index >= 0 && index < points.Length)
            {
                points[index] = position;
            }
        }

        public Vector3 GetPosition(int index) { return index >= 0 && index < points.Length ? points[index] : Vector3.zero; }

        // Copies as many as there are slots for, as Unity does.
        public void SetPositions(Vector3[] positions) { Array.Copy(positions, points, Math.Min(positions.Length, points.Length)); }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Vector3[] normals { get; set; } = new Vector3[0];

        // Each vertex gets the normalised sum of the face normals of the triangles that use it.
        public void RecalculateNormals()
        {
            var sums = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                Vector3 face = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                sums[a] += face;
                sums[b] += face;
                sums[c] += face;
            }
            normals = Array.ConvertAll(sums, n => n.normalized);
        }
    }

    public sealed class Shader : Object
    {
        // The built-in shaders the callers ask for, with the material properties each one has.
        static readonly Dictionary<string, Shader> builtIn = new Dictionary<string, Shader>
        {
            { "Standard", new Shader("Standard", "_Color", "_MainTex", "_Glossiness", "_Metallic") },
            { "Unlit/Color", new Shader("Unlit/Color", "_Color") },
            { "Sprites/Default", new Shader("Sprites/Default", "_Color", "_MainTex") },
        };

        internal readonly string[] Properties;

        Shader(string name, params string[] properties) { this.name = name; Properties = properties; }

        public static Shader Find(string name) { return builtIn.TryGetValue(name, out Shader shader) ? shader : null; }
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }

        public Shader shader { get; }
        public Color color { get; set; } = Color.white;

        public bool HasProperty(string name) { return shader && Array.IndexOf(shader.Properties, name) >= 0; }
        public void SetFloat(string name, float value) { floats[name] = value; }
    }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;

        public static Texture2D whiteTexture { get { return white ?? (white = new Texture2D { name = "UnityWhite" }); } }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    // A perspective camera looking along its transform's forward.
    public class Camera : Behaviour
    {
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;

        public float aspect { get { return rect.width * Screen.width / (rect.height * Screen.height); } }

        // Half the view's height and width at one metre in front of the camera.
        float HalfHeight { get { return (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad); } }

        // The ray from the near plane through the viewport point (0..1, y up).
        public Ray ViewportPointToRay(Vector3 position)
        {
            var local = new Vector3((position.x * 2f - 1f) * HalfHeight * aspect, (position.y * 2f - 1f) * HalfHeight, 1f);
            Vector3 direction = transform.rotation * local;
            return new Ray(transform.position + direction * nearClipPlane, direction);
        }

        // x and y in 0..1 across the view, z the depth in metres along forward (negative behind).
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float depth = Math.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            return new Vector3(local.x / (depth * HalfHeight * aspect) * 0.5f + 0.5f, local.y / (depth * HalfHeight) * 0.5f + 0.5f, local.z);
        }
    }
}
