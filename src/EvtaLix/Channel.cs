/*
 * Wraps a `ChannelSetting` and re-raises its property changes as this object's own. It also adds
 * three transparency values (threshold, maximum and ramp) that exist only here and not in the
 * wrapped setting. Each of the three setters raises a change notification only when the new value
 * differs.
 */
using Zenlelio.Micro.Imaging.View;

namespace Zenlelio.Micro.EvtaLix
{
    public class Channel : BindableBase
    {
        /// <summary>
        /// The defaults are threshold 0.05, maximum 1 and ramp 0.1, and they hold until a setter
        /// changes them.
        /// </summary>
        private double transparencyThreshold = 0.05;
        private double transparencyMaximum = 1;
        private double transparencyRamp = 0.1;

        public Channel(ChannelSetting setting)
        {
            this.ChannelSetting = setting;
            // Subscribing lets the setting keep this wrapper reachable, and nothing here
            // unsubscribes.
            this.ChannelSetting.PropertyChanged += this.ChannelSetting_PropertyChanged;
        }

        private void ChannelSetting_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The setting's own event args are forwarded, so listeners see the setting's property
            // names as though this wrapper raised them.
            this.OnPropertyChanged(e);
        }

        public ChannelSetting ChannelSetting { get; }

        public double TransparencyThreshold
        {
            get
            {
                return transparencyThreshold;
            }
            set
            {
                // An exact double comparison means assigning the current value again raises no
                // notification.
                if (transparencyThreshold != value)
                {
                    transparencyThreshold = value;
                    OnPropertyChanged(nameof(TransparencyThreshold));
                }
            }
        }
        public double TransparencyMaximum
        {
            get
            {
                return transparencyMaximum;
            }
            set
            {
                if (transparencyMaximum != value)
                {
                    transparencyMaximum = value;
                    OnPropertyChanged(nameof(TransparencyMaximum));
                }
            }
        }
        public double TransparencyRamp
        {
            get
            {
                return transparencyRamp;
            }
            set
            {
                if (transparencyRamp != value)
                {
                    transparencyRamp = value;
                    OnPropertyChanged(nameof(TransparencyRamp));
                }
            }
        }
    }
}
