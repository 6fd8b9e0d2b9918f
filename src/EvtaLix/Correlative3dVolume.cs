/*
 * Wraps an image document as a volume for a correlative 3D view, with per-channel transparency,
 * brightness and a set of transforms. Both constructors run Initialize, which builds the channel
 * collection from the image and subscribes to each channel. From then on, any channel property
 * change is re-raised as this object's PropertyChanged and as ColorSettingsChanged carrying the
 * channel's index. LoadFromXml and SaveToXml persist channel names, selection, transparency and
 * brightness, with transparency stored as whole percentages and held in memory as fractions.
 */
namespace Zenlelio.Micro.EvtaLix
{
    using Frameserver.Interface;
    using Imaging;
    using System;
    using System.ComponentModel;
    using Zenlelio.Micro.EvtaLix.CalleVo.Correlative;
    using SharpDX;

    public class Correlative3dVolume : BindableObject, IXPersistable
    {
        private IPlaneCoordinate planeCoordinate;
        private ChannelCollection channels;
        /// <summary>
        /// Starts at 100, the same value LoadFromXml falls back to, so a load without a Lighting
        /// element leaves a fresh instance's brightness unchanged.
        /// </summary>
        private float brightness = 100;

        private arivis.amber.Transform transformDelta;
        private arivis.amber.Transform transformBase;

        /// <summary>
        /// Raised for every relayed channel property change, not only colour changes; the arguments
        /// carry the channel's position in Channels plus its current colour and transparency
        /// fractions.
        /// </summary>
        public event EventHandler<ColorSettingsChangedEventArgs> ColorSettingsChanged;

        /// <summary>
        /// Fixed at construction; within this class it only chooses the label that ToString
        /// appends.
        /// </summary>
        public bool AllowTranslate { get; private set; }

        public int CwsNodeId { get; private set; }

        /// <summary>
        /// Gets or sets the <see cref="Imaging.ImageDocument"/>.
        /// </summary>
        /// <value>The <see cref="Imaging.ImageDocument"/>.</value>
        [PersistenceIgnore]
        public ImageDocument Image { get; set; }

        /// <summary>
        /// Gets the name to be displayed.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Replacing the collection raises PropertyChanged but attaches no channel handlers;
        /// InitializeChannels must run for the new channels' changes to be relayed.
        /// </summary>
        public ChannelCollection Channels
        {
            get { return this.channels; }
            set 
            { 
                this.channels = value;
                OnPropertyChanged("Channels"); 
            }
        }

        public ImageDataSource DataSource { get; private set; }

        public arivis.amber.Transform StackRotation { get; private set; }

        public SharpDX.Matrix TransformToMaster { get; private set; }

        /// <summary>
        /// Passes Matrix.Identity as the transform to the master, for a volume that already shares
        /// the master's frame.
        /// </summary>
        public Correlative3dVolume(ImageDocument image, int cwsNodeId, string name, IPlaneCoordinate planeCoordinate, arivis.amber.Transform stackRotation, bool allowTranslate)
            : this(image, cwsNodeId, name, planeCoordinate, stackRotation, allowTranslate, Matrix.Identity)
        {
        }

        public Correlative3dVolume(ImageDocument image, int cwsNodeId, string name, IPlaneCoordinate planeCoordinate, arivis.amber.Transform stackRotation, bool allowTranslate, Matrix slaveTransform)
        {
            Initialize(image, cwsNodeId, name, planeCoordinate, stackRotation, allowTranslate, slaveTransform);
        }

        /// <summary>
        /// Channels must be assigned before InitializeChannels, which enumerates it to attach
        /// handlers.
        /// </summary>
        private void Initialize(ImageDocument image, int cwsNodeId, string name, IPlaneCoordinate planeCoordinate, arivis.amber.Transform stackRotation, bool allowTranslate, Matrix slaveTransform)
        {
            // A null name falls back to the image's own name.
            this.Name = name ?? image.Name;
            this.Image = image;
            this.CwsNodeId = cwsNodeId;
            this.PlaneCoordinate = planeCoordinate;
            this.Channels = new ChannelCollection(image);
            this.InitializeChannels();
            this.AllowTranslate = allowTranslate;
            this.DataSource = new ImageDataSource(image, false);
            this.StackRotation = stackRotation;
            this.TransformToMaster = slaveTransform;
            // The delta transforms start as identity so that nothing has been applied on top of
            // the stack rotation yet.
            this.TransformDelta = arivis.amber.Transform.Identity;
            this.NodeRotationDelta = arivis.amber.Transform.Identity;
            this.NodeTranslationDelta = arivis.amber.Transform.Identity;
            this.NodeScaleDelta = arivis.amber.Transform.Identity;
        }

        internal void InitializeChannels()
        {
            foreach (Channel channel in this.Channels)
            {
                channel.PropertyChanged += Channel_PropertyChanged;
            }
        }

        /// <summary>
        /// Relays a channel's change to this object's listeners, using the channel's index in
        /// Channels so that receivers can tell which channel changed.
        /// </summary>
        private void Channel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Channel channel = sender as Channel;
            var color = channel.ChannelSetting.Color;
            var index = Channels.IndexOf(channel);

            // Events from a channel that is no longer in the current collection are dropped, so a
            // negative index is never sent.
            if (index < 0)
            {
                return;
            }

            // The channel's property name is forwarded unchanged, so listeners on this object see
            // names such as the channel's own property names.
            this.OnPropertyChanged(e.PropertyName);

            this.ColorSettingsChanged?.Invoke(
                this,
                new ColorSettingsChangedEventArgs(index, e.PropertyName, color, channel.TransparencyThreshold, channel.TransparencyRamp, channel.TransparencyMaximum));
        }

        public override string ToString()
        {
            // For a volume named "Cells" with AllowTranslate false, this yields "Cells (fixed)",
            // using the localized word when one is available.
            string adjustableString = Zenlelio.Micro.Localizer.Instance.GetString("Correlative3d_ImageTypeAdjustable", "adjustable");
            string fixedString = Zenlelio.Micro.Localizer.Instance.GetString("Correlative3d_ImageTypeFixed", "fixed");
            return this.Name + (this.AllowTranslate ? " (" + adjustableString + ")" : " (" + fixedString + ")");
        }

        public void LoadFromXml(IXStorage st)
        {
            if (st == null)
                throw new ArgumentNullException();

            IXStorage channelSettings = st.GetElement("ChannelSettings");

            // Without a ChannelSettings element, every channel keeps its current settings.
            if (channelSettings != null)
            {
                var xChannelSettings = channelSettings.GetElements("ChannelSetting3D");
                // Stored elements are paired with channels by position: extra stored elements are
                // ignored, and channels beyond the stored count are left untouched.
                for (int i = 0; i < Channels.Count; ++i)
                {
                    var xChannel = i < xChannelSettings.Length ? xChannelSettings[i] : null;
                    if (xChannel != null)
                    {
                        // A missing Name attribute falls back to "Ch3" and a missing IsSelected
                        // attribute falls back to true.
                        Channels[i].ChannelSetting.Name = xChannel.GetAttributeValue("Name", "Ch3");
                        Channels[i].ChannelSetting.IsSelected = xChannel.GetAttributeValue("IsSelected", true);
                        IXStorage xTransparency = xChannel.GetElement("Transparency");
                        IXStorage xOpacityTransferFunction = xTransparency?.GetElement("OpacityTransferFunction");
                        // Transparency values change only when the whole
                        // Transparency/OpacityTransferFunction path is present.
                        if (xOpacityTransferFunction != null)
                        {
                            // Stored values are percentages and are divided by 100 into fractions;
                            // for example a missing Threshold gives 5 / 100 = 0.05.
                            Channels[i].TransparencyThreshold = xOpacityTransferFunction.GetAttributeValue("Threshold", 5d) / 100d;
                            Channels[i].TransparencyRamp = xOpacityTransferFunction.GetAttributeValue("Ramp", 10d) / 100d;
                            Channels[i].TransparencyMaximum = xOpacityTransferFunction.GetAttributeValue("Maximum", 100d) / 100d;
                        }
                    }
                }
            }

            IXStorage lighting = st.GetElement("Lighting");
            if (lighting != null)
            {
                // Goes through the property setter, so listeners receive a Brightness change
                // notification.
                Brightness = lighting.GetAttributeValue("Brightness", 100f);
            }
        }

        public void SaveToXml(IXStorage st)
        {
            if (st == null)
                throw new ArgumentNullException();

            // The render mode is always stored as 'MaximumIntensity'
            // because the correlative workspace component needs this render mode name
            st.SetAttributeValue("RenderMode", "MaximumIntensity");

            // A new ChannelSettings element is built on each save and then set on the storage.
            IXStorage channelSettings = new XStorage("ChannelSettings");

            foreach (Channel channel in this.Channels)
            {
                IXStorage xChannel = new XStorage("ChannelSetting3D");

                xChannel.SetAttributeValue("Name", channel.ChannelSetting.Name);
                xChannel.SetAttributeValue("IsSelected", channel.ChannelSetting.IsSelected);
                IXStorage xTransparency = new XStorage("Transparency");
                IXStorage xOpacityTransferFunction = new XStorage("OpacityTransferFunction");
                // Fractions are written as whole percentages, so precision finer than 1% is lost
                // on a save and load round trip; 0.054 is saved as 5 and reloads as 0.05, and
                // Math.Round's default to-even rounding turns 0.125 into 12.
                xOpacityTransferFunction.SetAttributeValue("Ramp", Math.Round(channel.TransparencyRamp * 100));
                xOpacityTransferFunction.SetAttributeValue("Maximum", Math.Round(channel.TransparencyMaximum * 100));
                xOpacityTransferFunction.SetAttributeValue("Threshold", Math.Round(channel.TransparencyThreshold * 100));
                xTransparency.SetElement(xOpacityTransferFunction);
                xChannel.SetElement(xTransparency);

                channelSettings.AddElement(xChannel);
            }

            st.SetElement(channelSettings);

            IXStorage lighting = new XStorage("Lighting");
            // Brightness is written unscaled, unlike the transparency values.
            lighting.SetAttributeValue("Brightness", this.Brightness);

            st.SetElement(lighting);
        }

        public IPlaneCoordinate PlaneCoordinate
        {
            get => this.planeCoordinate;
            set => this.planeCoordinate = value;
        }

        /// <summary>
        /// These three deltas raise no change notification, unlike TransformDelta and
        /// TransformBase.
        /// </summary>
        public arivis.amber.Transform NodeRotationDelta { get; set; }
        public arivis.amber.Transform NodeTranslationDelta { get; set; }
        public arivis.amber.Transform NodeScaleDelta { get; set; }

        /// <summary>
        /// Notifies only when the new value differs according to the transform's != operator, so
        /// assigning an equal transform raises nothing.
        /// </summary>
        public arivis.amber.Transform TransformDelta
        {
            get => this.transformDelta;
            set
            {
                if (this.transformDelta != value)
                {
                    this.transformDelta = value;
                    this.OnPropertyChanged("TransformDelta");
                }
            }
        }

        public arivis.amber.Transform TransformBase
        {
            get => this.transformBase;
            set
            {
                if (this.transformBase != value)
                {
                    this.transformBase = value;
                    this.OnPropertyChanged("TransformBase");
                }
            }
        }

        public float Brightness
        {
            get
            {
                return this.brightness;
            }
            set 
            {
                this.brightness = value;
                this.OnPropertyChanged("Brightness");
            }
        }
    }
}
