/*
 * Shows a scale vector as a whole-number percentage of its X component for one-way WPF display;
 * ConvertBack throws.
 */
using SharpDX;
using System;
using System.Globalization;
using System.Windows.Data;

namespace Zenlelio.Micro.EvtaLix.CalleVo.Correlative
{
    public sealed class ZoomConverter : IValueConverter
    {
        #region Methods

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var scale = (Vector3)value;
            // Y and Z are ignored. A value of 1.25 gives "125 %", and 0.125 gives "12 %" because
            // halves round to even.
            return $"{Math.Round(scale.X * 100)} %";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion Methods
    }
}
