// Stand-in for the remote analysis application's basic value types (arivis.browser.remote.interop).
using System.Runtime.Serialization;

namespace arivis.browser.remote.interop
{
    /// <summary>
    /// An RGB colour with components in 0..1.
    /// </summary>
    [DataContract]
    public class Color3
    {
        public Color3(float r, float g, float b)
        {
            R = r;
            G = g;
            B = b;
        }

        [DataMember]
        public float R { get; set; }

        [DataMember]
        public float G { get; set; }

        [DataMember]
        public float B { get; set; }
    }

    [DataContract]
    public class Vector2
    {
        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        [DataMember]
        public float X { get; set; }

        [DataMember]
        public float Y { get; set; }
    }

    [DataContract]
    public class Vector3
    {
        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        [DataMember]
        public float X { get; set; }

        [DataMember]
        public float Y { get; set; }

        [DataMember]
        public float Z { get; set; }
    }

    /// <summary>
    /// A 4x4 matrix given row by row.
    /// </summary>
    [DataContract]
    public class Matrix
    {
        public Matrix(float m11, float m12, float m13, float m14,
                      float m21, float m22, float m23, float m24,
                      float m31, float m32, float m33, float m34,
                      float m41, float m42, float m43, float m44)
        {
            M11 = m11; M12 = m12; M13 = m13; M14 = m14;
            M21 = m21; M22 = m22; M23 = m23; M24 = m24;
            M31 = m31; M32 = m32; M33 = m33; M34 = m34;
            M41 = m41; M42 = m42; M43 = m43; M44 = m44;
        }

        [DataMember] public float M11 { get; set; }
        [DataMember] public float M12 { get; set; }
        [DataMember] public float M13 { get; set; }
        [DataMember] public float M14 { get; set; }
        [DataMember] public float M21 { get; set; }
        [DataMember] public float M22 { get; set; }
        [DataMember] public float M23 { get; set; }
        [DataMember] public float M24 { get; set; }
        [DataMember] public float M31 { get; set; }
        [DataMember] public float M32 { get; set; }
        [DataMember] public float M33 { get; set; }
        [DataMember] public float M34 { get; set; }
        [DataMember] public float M41 { get; set; }
        [DataMember] public float M42 { get; set; }
        [DataMember] public float M43 { get; set; }
        [DataMember] public float M44 { get; set; }
    }
}
