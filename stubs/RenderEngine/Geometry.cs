// Stand-in for the volume rendering engine's scene geometry (arivis.eve, arivis.eve.Rendering.Geometry,
// arivis.eve.support): geometric objects keep the vertices, normals and faces they are given,
// instances keep how and where they are shown, and the engine's helpers.
using System.Collections.Generic;
using arivis.eve.Rendering.Geometry;
using SharpDX;

namespace arivis.eve.Rendering.Geometry
{
    public enum GeometryType
    {
        SurfaceRendering
    }

    public enum GeoRenderMode
    {
        Solid
    }

    public struct Vertex
    {
        public Vertex(float x, float y, float z)
        {
            this.Position = new Vector3(x, y, z);
        }

        public Vector3 Position { get; }
    }

    public struct Normal
    {
        public Normal(float x, float y, float z)
        {
            this.Direction = new Vector3(x, y, z);
        }

        public Vector3 Direction { get; }
    }

    public struct Face
    {
        public Face(int v0, int v1, int v2)
            : this(v0, v1, v2, v0, v1, v2)
        {
        }

        public Face(int v0, int v1, int v2, int n0, int n1, int n2)
        {
            this.Vertices = new[] { v0, v1, v2 };
            this.Normals = new[] { n0, n1, n2 };
        }

        public int[] Vertices { get; }

        public int[] Normals { get; }
    }

    public class GeometricObject
    {
        public GeometricObject(bool isDynamic)
        {
        }

        public GeometryType GeometryType { get; set; }

        public List<Vertex> Vertices { get; } = new List<Vertex>();

        public List<Normal> Normals { get; } = new List<Normal>();

        public List<Face> Faces { get; } = new List<Face>();

        public void addVertex(Vertex vertex)
        {
            this.Vertices.Add(vertex);
        }

        public void addNormal(Normal normal)
        {
            this.Normals.Add(normal);
        }

        public void AddFace(Face face)
        {
            this.Faces.Add(face);
        }
    }
}

namespace arivis.eve
{
    public class GeometryClipState
    {
        public bool ClipOnPlane1 { get; set; }

        public bool ClipOnPlane2 { get; set; }

        public bool ClipOnPlane3 { get; set; }
    }

    /// <summary>
    /// A geometric object placed in the scene, with how it is shown.
    /// </summary>
    public class GeometryInstance
    {
        public GeometryInstance(GeometricObject geometry)
        {
            this.Geometry = geometry;
        }

        public GeometricObject Geometry { get; }

        /// <summary>
        /// The id picking reports for the instance, given when it is added to the scene.
        /// </summary>
        public int Id { get; internal set; }

        public string Name { get; set; }

        /// <summary>
        /// Where the object's origin is placed, in the stack's normalised space.
        /// </summary>
        public Vector3 Position { get; set; }

        /// <summary>
        /// Drawn over the volume rather than hidden inside it.
        /// </summary>
        public bool DrawOnTop { get; set; }

        public bool Visible { get; set; }

        public bool SupportDrop { get; set; }

        public Color3 SurfaceColor { get; set; }

        public Color3 BackdropColor { get; set; }

        public float AmbientStrength { get; set; }

        public float SpecularStrength { get; set; }

        public float Shininess { get; set; }

        public bool UseLighting { get; set; }

        public bool UseSpecular { get; set; }

        public GeoRenderMode GeoRenderMode { get; set; }

        public bool AffectedByZScaling { get; set; }

        public GeometryClipState ClipState { get; set; }
    }
}

namespace arivis.eve.support
{
    /// <summary>
    /// The stand-in builds no tessellation: a line strip keeps its points as vertices and a
    /// sphere is an empty object.
    /// </summary>
    public static class GeometryProvider
    {
        public static GeometricObject ProvideLinestrip(List<Vector3> points)
        {
            var strip = new GeometricObject(false);
            foreach (var point in points)
            {
                strip.addVertex(new Vertex(point.X, point.Y, point.Z));
            }

            return strip;
        }

        public static GeometricObject ProvideSphere(float radius)
        {
            return new GeometricObject(false);
        }
    }

    public static class VectorExtensions
    {
        /// <summary>
        /// Multiplies the vector by the scale, component by component.
        /// </summary>
        public static Vector3 ScaleVector(this Vector3 vector, Vector3 scale)
        {
            return new Vector3(vector.X * scale.X, vector.Y * scale.Y, vector.Z * scale.Z);
        }
    }

    public static class VectorEx
    {
        /// <summary>
        /// The angle between the two vectors, in radians.
        /// </summary>
        public static float Angle(Vector3 a, Vector3 b)
        {
            var cosine = Vector3.Dot(a, b) / (a.Length() * b.Length());
            return (float)System.Math.Acos(System.Math.Max(-1f, System.Math.Min(1f, cosine)));
        }
    }

    public static class GeometryOperations
    {
        public const float RadToDeg = (float)(180.0 / System.Math.PI);
    }

    public static class Utilities
    {
        /// <summary>
        /// Converts hue (degrees), saturation and lightness (0..1) to an RGB colour.
        /// </summary>
        public static System.Drawing.Color HSLtoRGB(int hue, float saturation, float lightness)
        {
            var chroma = (1f - System.Math.Abs(2f * lightness - 1f)) * saturation;
            var sector = (hue % 360) / 60f;
            var x = chroma * (1f - System.Math.Abs(sector % 2f - 1f));
            var m = lightness - chroma / 2f;
            float r = 0f, g = 0f, b = 0f;
            switch ((int)sector)
            {
                case 0: r = chroma; g = x; break;
                case 1: r = x; g = chroma; break;
                case 2: g = chroma; b = x; break;
                case 3: g = x; b = chroma; break;
                case 4: r = x; b = chroma; break;
                default: r = chroma; b = x; break;
            }

            return System.Drawing.Color.FromArgb((int)((r + m) * 255f), (int)((g + m) * 255f), (int)((b + m) * 255f));
        }

        /// <summary>
        /// The legend that shows depth as colour, the given width wide. The stand-in draws nothing
        /// on it: it is a blank bitmap of the width and a tenth of it high.
        /// </summary>
        public static System.Drawing.Bitmap CreateRainbowInfoOverlay(float depth, int width, string unit, System.Drawing.Color textColor)
        {
            return new System.Drawing.Bitmap(width, width / 10);
        }
    }
}
