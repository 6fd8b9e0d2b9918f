/*
 * Formats a Vector3 as "x,y,z" for one-way WPF bindings; ConvertBack throws, so two-way bindings
 * cannot use it.
 */
using SharpDX;
using System;
using System.Globalization;
using System.Windows.Data;

namespace Zenlelio.Micro.EvtaLix.CalleVo.Correlative
{
    public sealed class PositionConverter : IValueConverter
    {
        #region Methods

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var pos = (Vector3)value;
            // The interpolation uses the current culture, not the culture argument, so 1.5 may
            // print as "1,5".
            return $"{pos.X},{pos.Y},{pos.Z}";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion Methods
    }
}
