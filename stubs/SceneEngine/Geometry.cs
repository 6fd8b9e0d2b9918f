// Stand-in for the scene engine's geometry and colour types (arivis.amber): transforms, poses and
// linear colours over SharpDX's math types, with the row-vector order SharpDX uses (a * b applies a
// first).
using System;
using SharpDX;

namespace arivis.amber
{
    public enum ColorSpace
    {
        sRGB
    }

    public struct LinearColor3
    {
        public LinearColor3(Color3 color, ColorSpace colorSpace)
        {
            this.Color = color;
            this.ColorSpace = colorSpace;
        }

        public LinearColor3(Color color, ColorSpace colorSpace)
            : this(color.ToColor3(), colorSpace)
        {
        }

        public Color3 Color { get; }

        public ColorSpace ColorSpace { get; }
    }

    /// <summary>
    /// A position and an orientation.
    /// </summary>
    public struct Pose
    {
        public Pose(Vector3 position, Quaternion rotation)
        {
            this.Position = position;
            this.Rotation = rotation;
        }

        public static Pose Identity => new Pose(Vector3.Zero, Quaternion.Identity);

        public Vector3 Position { get; }

        public Quaternion Rotation { get; }

        public Matrix Matrix => Matrix.RotationQuaternion(this.Rotation) * Matrix.Translation(this.Position);

        /// <summary>
        /// Blends the positions linearly and the orientations spherically; 0 gives a, 1 gives b.
        /// </summary>
        public static Pose Lerp(Pose a, Pose b, float amount)
        {
            return new Pose(Vector3.Lerp(a.Position, b.Position, amount), Quaternion.Slerp(a.Rotation, b.Rotation, amount));
        }
    }

    public struct Transform : IEquatable<Transform>
    {
        public Transform(Matrix matrix)
        {
            this.Matrix = matrix;
        }

        public static Transform Identity => new Transform(Matrix.Identity);

        public Matrix Matrix { get; }

        public static Transform Translate(Vector3 offset) => new Transform(Matrix.Translation(offset));

        public static Transform Translate(float x, float y, float z) => new Transform(Matrix.Translation(x, y, z));

        public static Transform Rotate(Quaternion rotation) => new Transform(Matrix.RotationQuaternion(rotation));

        public static Transform Rotate(Vector3 axis, float angle) => new Transform(Matrix.RotationAxis(Vector3.Normalize(axis), angle));

        public static Transform Scale(Vector3 scale) => new Transform(Matrix.Scaling(scale));

        public static Transform Scale(float scale) => new Transform(Matrix.Scaling(scale));

        public static Transform operator *(Transform first, Transform then) => new Transform(first.Matrix * then.Matrix);

        public static bool operator ==(Transform a, Transform b) => a.Equals(b);

        public static bool operator !=(Transform a, Transform b) => !a.Equals(b);

        public bool Decompose(out Vector3 scale, out Quaternion rotation, out Vector3 translation)
        {
            return this.Matrix.Decompose(out scale, out rotation, out translation);
        }

        public Vector3 TransformCoordinate(Vector3 coordinate) => Vector3.TransformCoordinate(coordinate, this.Matrix);

        /// <summary>
        /// Moves and turns the pose by this transform; any scaling is left out of the result.
        /// </summary>
        public Pose TransformPose(Pose pose)
        {
            new Transform(pose.Matrix * this.Matrix).Decompose(out _, out Quaternion rotation, out Vector3 translation);
            return new Pose(translation, rotation);
        }

        public bool Equals(Transform other) => this.Matrix == other.Matrix;

        public override bool Equals(object obj) => obj is Transform other && this.Equals(other);

        public override int GetHashCode() => this.Matrix.GetHashCode();
    }
}
