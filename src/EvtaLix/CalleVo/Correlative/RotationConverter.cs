/*
 * Formats a SharpDX rotation quaternion as roll, pitch and yaw in whole degrees for one-way WPF
 * display; ConvertBack throws.
 */
using SharpDX;
using System;
using System.Globalization;
using System.Windows.Data;
using Zenlelio.Micro.Imaging3D.Imaging3D.Converters;
using WindowsQuaternion = System.Windows.Media.Media3D.Quaternion;

namespace Zenlelio.Micro.EvtaLix.CalleVo.Correlative
{
    public sealed class RotationConverter : IValueConverter
    {
        #region Methods

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var rot = (Quaternion)value;
            // The components are copied into a WPF quaternion because the Euler helper takes that
            // type.
            var euler = QuaternionConverter.ToEuler(new WindowsQuaternion(rot.X, rot.Y, rot.Z, rot.W));
            return $"{RadianToDegree(euler.Roll)},{RadianToDegree(euler.Pitch)},{RadianToDegree(euler.Yaw)}";
        }

        private double RadianToDegree(double radian)
        {
            // Math.Round rounds halves to even, so 22.5 degrees shows as 22, and π/2 shows as 90.
            return Math.Round(radian * 180 / Math.PI);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion Methods
    }
}
