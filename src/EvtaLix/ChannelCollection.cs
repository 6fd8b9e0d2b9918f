/*
 * Builds one `Channel` wrapper for each channel setting in the image's display settings, in their
 * original order. Each wrapper's property changes are re-raised as changes of the collection
 * itself. Lookup by channel id goes through the wrapped settings.
 */
using System.Linq;
using System.ComponentModel;
using Zenlelio.Micro.Imaging.View;
using Zenlelio.Micro.Imaging;

namespace Zenlelio.Micro.EvtaLix
{
    public class ChannelCollection : BindableObjectCollection<Channel>
    {
        private ChannelSettingCollection channelSettingCollection;

        public ChannelCollection(ImageDocument image)
        {
            // Setting the property raises a change notification during construction, before any
            // channels have been added.
            this.ChannelSettingCollection = image.Metadata.DisplaySetting.Channels;

            foreach (ChannelSetting item in this.ChannelSettingCollection)
            {
                var viewModel = new Channel(item);
                // The same handler is attached to both the strong and the weak property-changed
                // events of each channel.
                viewModel.PropertyChanged += Channel_PropertyChanged;
                viewModel.WeakPropertyChanged += Channel_PropertyChanged;
                this.Add(viewModel);
            }
        }

        private void Channel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.OnPropertyChanged(e);
        }

        public Channel GetByChannelId(string id)
        {
            // The first channel whose setting id equals `id` is returned, or null when none
            // matches.
            return this.Where(channel => channel.ChannelSetting.Id == id).FirstOrDefault();
        }
        
        public ChannelSettingCollection ChannelSettingCollection
        {
            get
            {
                return this.channelSettingCollection;
            }
            // Replacing the settings collection only swaps the reference and notifies, and the
            // existing `Channel` items are not rebuilt from it.
            set
            {
                this.channelSettingCollection = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.ChannelSettingCollection)));
            }
        }
    }
}
