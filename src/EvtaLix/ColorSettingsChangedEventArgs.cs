/*
 * Carries a channel index, the changed property's name, a color and three transparency values. The
 * constructor narrows the three transparency values from double to float.
 */
using System;
using System.Windows.Media;

namespace Zenlelio.Micro.EvtaLix
{
    public class ColorSettingsChangedEventArgs : EventArgs
    {
        public int Channel { get; }
        public string PropertyName { get; }
        public Color Color { get; }
        public float Threshold { get; }
        public float Ramp { get; }
        public float Max { get; }

        public ColorSettingsChangedEventArgs(int channel, string propertyName, Color color, double threshold, double ramp, double max)
        {
            this.Channel = channel;
            PropertyName = propertyName;
            Color = color;
            Threshold = (float)threshold;
            Ramp = (float)ramp;
            Max = (float)max;
        }
    }
}
