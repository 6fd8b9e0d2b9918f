// Stand-in for the host application's quaternion helpers
// (Zenlelio.Micro.Imaging3D.Imaging3D.Converters).
using System;
using System.Windows.Media.Media3D;

namespace Zenlelio.Micro.Imaging3D.Imaging3D.Converters
{
    public struct EulerAngles
    {
        public double Roll { get; set; }

        public double Pitch { get; set; }

        public double Yaw { get; set; }
    }

    public static class QuaternionConverter
    {
        /// <summary>
        /// Roll about X, pitch about Y and yaw about Z, in radians.
        /// </summary>
        public static EulerAngles ToEuler(Quaternion q)
        {
            double sinPitch = 2 * (q.W * q.Y - q.Z * q.X);
            return new EulerAngles
            {
                Roll = Math.Atan2(2 * (q.W * q.X + q.Y * q.Z), 1 - 2 * (q.X * q.X + q.Y * q.Y)),
                Pitch = Math.Abs(sinPitch) >= 1 ? Math.PI / 2 * Math.Sign(sinPitch) : Math.Asin(sinPitch),
                Yaw = Math.Atan2(2 * (q.W * q.Z + q.X * q.Y), 1 - 2 * (q.Y * q.Y + q.Z * q.Z)),
            };
        }
    }
}
