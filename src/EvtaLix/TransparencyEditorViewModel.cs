/*
 * Gives a transparency editor percentage values (0 to 100) for either the current channel or all
 * channels together, while the channels themselves hold fractions from 0 to 1. Each getter and
 * setter resolves the target channel through CurrentChannel, and the AreAllChannelsSelected flag
 * switches the setters to update every channel. In that all-channels mode the last entered values
 * are cached so that they can be shown when no single channel resolves. The value converter
 * creates a fresh editor view model from a bound channel collection.
 */
using Zenlelio.Micro.Imaging.View;
using System;
using System.Globalization;
using System.Windows.Data;

namespace Zenlelio.Micro.EvtaLix
{
    public class TransparencyEditorViewModel : BindableObject
    {
        private ChannelSetting currentSetting;
        /// <summary>
        /// These defaults are shown only when no channel resolves; the maximum constant of 100 also
        /// serves as the percent scale factor, so a stored 0.25 appears as 25 and an entered 25 is
        /// stored as 0.25.
        /// </summary>
        private const double defaultTransparencyThreshold = 0d;
        private const double defaultTransparencyMaximum = 100d;
        private const double defaultTransparencyRamp = 50d;
        private double allTransparencyThreshold = defaultTransparencyThreshold;
        private double allTransparencyMaximum = defaultTransparencyMaximum;
        private double allTransparencyRamp = defaultTransparencyRamp;

        /// <summary>
        /// Reads Channels[0], so the collection is expected to hold at least one channel; the three
        /// setters then write channel 0's own values back to it through the percent conversion and
        /// raise notifications.
        /// </summary>
        public TransparencyEditorViewModel(ChannelCollection channels)
        {
            this.Channels = channels;
            this.CurrentSetting = Channels[0].ChannelSetting;
            this.TransparencyMaximum = Channels[0].TransparencyMaximum * defaultTransparencyMaximum;
            this.TransparencyRamp = Channels[0].TransparencyRamp * defaultTransparencyMaximum;
            this.TransparencyThreshold = Channels[0].TransparencyThreshold * defaultTransparencyMaximum;
        }

        public ChannelCollection Channels { get; private set; }

        public ChannelSetting CurrentSetting
        {
            get
            {
                return currentSetting;
            }

            // The three transparency values depend on which setting is current, so all of them are
            // re-announced together with it.
            set
            {
                currentSetting = value;
                this.OnPropertyChanged("CurrentSetting");
                this.OnPropertyChanged("TransparencyThreshold");
                this.OnPropertyChanged("TransparencyMaximum");
                this.OnPropertyChanged("TransparencyRamp");
            }
        }

        /// <summary>
        /// Resolves the channel that the editor acts on: with no current setting it falls back to
        /// the first channel, or to null when there are no channels; otherwise it looks the channel
        /// up by the setting's Id.
        /// </summary>
        private Channel CurrentChannel
        {
            get
            {
                if (this.CurrentSetting == null)
                    if (this.Channels != null && this.Channels.Count > 0)
                        return this.Channels[0];
                    else
                        return null;

                return this.Channels.GetByChannelId(this.CurrentSetting.Id);
            }
        }

        public double TransparencyThreshold
        {
            get
            {
                // The cached all-channels value or the fixed default is shown only when no channel
                // resolves; when one does, its own value wins even in all-channels mode.
                if (this.CurrentChannel == null)
                {
                    if(this.AreAllChannelsSelected == true)
                    {
                        return allTransparencyThreshold;
                    }

                    return defaultTransparencyThreshold;
                }

                return this.CurrentChannel.TransparencyThreshold * defaultTransparencyMaximum;
            }

            set
            {
                // All-channels mode takes precedence: the percentage is cached and each channel
                // receives the fraction, so entering 40 sets every channel's threshold to 0.4.
                if(this.AreAllChannelsSelected == true)
                {
                    allTransparencyThreshold = value;
                    foreach (var channel in this.Channels)
                    {
                        channel.TransparencyThreshold = value / defaultTransparencyMaximum;
                    }
                }
                else if(this.CurrentChannel != null)
                {
                    this.CurrentChannel.TransparencyThreshold = value / defaultTransparencyMaximum;
                }
                else
                    return;

                // CurrentSetting is re-announced as well, so bindings that read through the
                // setting refresh too.
                this.OnPropertyChanged("CurrentSetting");
                this.OnPropertyChanged("TransparencyThreshold");
            }
        }

        /// <summary>
        /// Follows the same resolution, all-channels and scaling rules as TransparencyThreshold,
        /// with a default of 100.
        /// </summary>
        public double TransparencyMaximum
        {
            get
            {
                if (this.CurrentChannel == null)
                {
                    if (this.AreAllChannelsSelected == true)
                    {
                        return allTransparencyMaximum;
                    }

                    return defaultTransparencyMaximum;
                }

                return this.CurrentChannel.TransparencyMaximum * defaultTransparencyMaximum;
            }

            set
            {
                if(this.AreAllChannelsSelected == true)
                {
                    allTransparencyMaximum = value;
                    foreach (var channel in this.Channels)
                    {
                        channel.TransparencyMaximum = value / defaultTransparencyMaximum;
                    }
                }
                else if(this.CurrentChannel != null)
                {
                    this.CurrentChannel.TransparencyMaximum = value / defaultTransparencyMaximum;
                }
                else
                    return;

                this.OnPropertyChanged("CurrentSetting");
                this.OnPropertyChanged("TransparencyMaximum");
            }
        }

        /// <summary>
        /// Follows the same rules as TransparencyThreshold, with a default of 50.
        /// </summary>
        public double TransparencyRamp
        {
            get
            {
                if (this.CurrentChannel == null)
                {
                    if (this.AreAllChannelsSelected == true)
                    {
                        return allTransparencyRamp;
                    }

                    return defaultTransparencyRamp;
                }

                return this.CurrentChannel.TransparencyRamp * defaultTransparencyMaximum;
            }

            set
            {
                if (this.AreAllChannelsSelected == true)
                {
                    allTransparencyRamp = value;
                    foreach(var channel in this.Channels)
                    {
                        channel.TransparencyRamp = value / defaultTransparencyMaximum;
                    }
                }
                else if(this.CurrentChannel != null)
                {
                    this.CurrentChannel.TransparencyRamp = value / defaultTransparencyMaximum;
                }
                else
                    return;

                this.OnPropertyChanged("CurrentSetting");
                this.OnPropertyChanged("TransparencyRamp");
            }
        }

        /// <summary>
        /// Read by each transparency setter at the moment it runs; changing it raises no
        /// notification itself.
        /// </summary>
        public bool AreAllChannelsSelected { get; set; }
    }
    
    /// <summary>
    /// Builds an editor view model from a bound channel collection for one-way binding.
    /// </summary>
    public sealed class ChannelSettingEditorViewModelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return null;

            // A new view model is created on each conversion, so its cached all-channels values
            // are not shared between conversions; a value that is not a ChannelCollection makes
            // the cast throw.
            return new TransparencyEditorViewModel((ChannelCollection)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Editing flows through the view model's properties into the channels, so the binding
            // is never converted back.
            throw new NotSupportedException();
        }
    }
}
