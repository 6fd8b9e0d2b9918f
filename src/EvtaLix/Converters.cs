using System.Numerics;
using System.Windows.Media.Media3D;

namespace Zenlelio.Micro.EvtaLix
{
    /// <summary>
    /// Extension methods copy all sixteen entries between `SharpDX.Matrix` and
    /// `System.Numerics.Matrix4x4`, each to the field of the same name. Both types store
    /// translation in `M41`..`M43`, so the copy transposes nothing and keeps the meaning of every
    /// entry.
    /// </summary>
    public static class Converters
    {
        /// <summary>
        /// Since both types hold float values, converting one way and back returns exactly the
        /// original entries.
        /// </summary>
        public static SharpDX.Matrix ToSharpDx(this System.Numerics.Matrix4x4 m)
        {
            return new SharpDX.Matrix()
            {
                M11 = m.M11,
                M12 = m.M12,
                M13 = m.M13,
                M14 = m.M14,
                M21 = m.M21,
                M22 = m.M22,
                M23 = m.M23,
                M24 = m.M24,
                M31 = m.M31,
                M32 = m.M32,
                M33 = m.M33,
                M34 = m.M34,
                M41 = m.M41,
                M42 = m.M42,
                M43 = m.M43,
                M44 = m.M44,
            };
        }

        /// <summary>
        /// This is the inverse of `ToSharpDx`, copying each field of the same name back to a
        /// `Matrix4x4`.
        /// </summary>
        public static System.Numerics.Matrix4x4 ToMatrix4x4(this SharpDX.Matrix m)
        {
            return new System.Numerics.Matrix4x4()
            {
                M11 = m.M11,
                M12 = m.M12,
                M13 = m.M13,
                M14 = m.M14,
                M21 = m.M21,
                M22 = m.M22,
                M23 = m.M23,
                M24 = m.M24,
                M31 = m.M31,
                M32 = m.M32,
                M33 = m.M33,
                M34 = m.M34,
                M41 = m.M41,
                M42 = m.M42,
                M43 = m.M43,
                M44 = m.M44,
            };
        }
    }
}
