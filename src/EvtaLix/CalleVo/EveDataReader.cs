namespace Zenlelio.Micro.EvtaLix.CalleVo
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;
    using System.Windows;

    using Zenlelio.Micro.Diagnostics;
    using Zenlelio.Micro.Imaging;
    using Zenlelio.Micro.Imaging.View;
    using Zenlelio.Micro.Reflection;
    using Zenlelio.Micro.Utilities;

    using arivis.eve;

    /// <summary>
    /// An <see cref="arivis.eve.IDataReader"/> for a Zenlelio.Micro <see cref="Imaging.ImageDocument"/>.
    /// </summary>
    internal sealed class EveDataReader : IDataReader
    {
        #region Private Fields

        /// <summary>
        /// Gets the 'image document' this object is bound to.
        /// </summary>
        [NotNull]
        private readonly ImageDocument imageDocument;

        /// <summary>
        /// Gets the channel mappings.
        /// </summary>
        [NotNull]
        private readonly IList<ChannelSetting> channelMappings = new List<ChannelSetting>();

        /// <summary>
        /// Gets the caching strategy this object uses.
        /// </summary>
        [CanBeNull]
        private readonly ISubBlockCachingStrategy subblockCachingStrategy;

        /// <summary>
        /// Stores the scaling this reader uses.
        /// </summary>
        private Scaling scaling;

        /// <summary>
        /// Gets or sets a value indicating whether the Y/Z coordinate system is right-handed, i.e. Z points towards the observer (default) or away from th observer.
        /// </summary>
        private bool isXyzRightHanded = true;

        /// <summary>
        /// The accessor this reader uses.
        /// </summary>
        private ImageAccessor accessor;

        /// <summary>
        /// An optional Z-plane is fixed to this frame.
        /// </summary>
        private readonly int? FixedToThisFrame;

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="EveDataReader"/> class.
        /// </summary>
        /// <param name="imageDocument">
        /// The image document.
        /// </param>
        /// <param name="bounds">
        /// The ROI.
        /// </param>
        public EveDataReader([NotNull] ImageDocument imageDocument, [CanBeNull] SubsetBounds bounds)
        {
            Logger.DebugEntry(".ctor");
            if (imageDocument == null)
            {
                throw new ArgumentNullException("imageDocument");
            }

            this.imageDocument = imageDocument;
            // Without a caching strategy this instance is not frozen. It can be configured
            // (scaling, handedness, channel settings), but ReadUInt8 and GetDataSetProperties
            // throw until Freeze() is called.
            this.subblockCachingStrategy = null;
            // A null ROI falls back to the whole document. The bounds are cloned so that later
            // changes to the caller's or the document's bounds object do not move this reader's
            // region.
            this.accessor = this.CreateAccessor((bounds ?? imageDocument.Bounds).Clone());
            Logger.DebugExit(".ctor");
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EveDataReader"/> class.
        /// </summary>
        /// <param name="other">
        /// The other.
        /// </param>
        /// <param name="fixedToThisFrame">
        /// Fixed to this frame.
        /// </param>
        private EveDataReader([NotNull] EveDataReader other, int? fixedToThisFrame)
        {
            Logger.DebugEntry(".ctor");
            this.imageDocument = other.imageDocument;
            // The frozen copy gets its own accessor over cloned bounds. ChangeBounds on the source
            // disposes only the source's accessor and leaves this copy working.
            this.accessor = this.CreateAccessor(other.CloneBounds());
            // Setting a strategy is what makes this instance frozen (see IsFrozen), so the setters
            // throw from here on. The strategy is chosen from the memory size of the sub-blocks
            // inside these bounds.
            this.subblockCachingStrategy = GetCachingStrategy(this.accessor);
            // Reads the property, not the field. A source that falls back to the document's
            // scaling therefore gets a snapshot of it, and later metadata changes do not reach the
            // frozen copy.
            this.scaling = other.Scaling.Clone();
            this.isXyzRightHanded = other.isXyzRightHanded;
            // The mappings are cloned with frozen spline points, and null entries are dropped.
            foreach (ChannelSetting channelSetting in FreezeChannelMappings(other.channelMappings))
            {
                this.channelMappings.Add(channelSetting);
            }

            this.FixedToThisFrame = fixedToThisFrame;
            Logger.DebugExit(".ctor");
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the caching strategy this object uses, or <c>null</c> if this is not a frozen object.
        /// </summary>
        public ISubBlockCachingStrategy CachingStrategy
        {
            get { return this.subblockCachingStrategy; }
        }

        /// <summary>
        /// Gets the 'image document' this object is bound to.
        /// </summary>
        [NotNull]
        public ImageDocument Image
        {
            get { return this.imageDocument; }
        }

        /// <summary>
        /// Gets a value indicating whether this reader is frozen.
        /// </summary>
        public bool IsFrozen
        {
            // Only the private copy constructor assigns a strategy, so only instances returned by
            // Freeze() count as frozen.
            get { return this.subblockCachingStrategy != null; }
        }

        /// <summary>
        /// Gets or sets the scaling.
        /// </summary>
        public Scaling Scaling
        {
            [NotNull]
            get { return this.scaling ?? this.Image.Metadata.Scaling; }

            set
            {
                this.VerifyNotFrozen();
                this.scaling = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the Y/Z coordinate system is right-handed,
        /// i.e. if Z points towards the observer (default) or away from the observer.
        /// </summary>
        [DefaultValue(true)]
        public bool IsXyzRightHanded
        {
            get { return this.isXyzRightHanded; }

            set
            {
                this.VerifyNotFrozen();
                this.isXyzRightHanded = value;
            }
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// Gets the logger.
        /// </summary>
        [NotNull]
        private static ILog2 Logger
        {
            get { return Log4NetWrapper.GetLogger(typeof(EveDataReader)); }
        }

        /// <summary>
        /// Gets the current bounds this reader uses.
        /// </summary>
        [NotNull]
        private SubsetBounds Bounds
        {
            get { return this.accessor.Bounds; }
        }

        /// <summary>
        /// Gets the index of the last plane.
        /// </summary>
        private int MaxZ
        {
            get
            {
                var bounds = this.Bounds;
                // The last absolute plane index, e.g. StartZ 3 and SizeZ 10 give 12.
                return bounds.SizeZ + bounds.StartZ - 1;
            }
        }

        #endregion

        #region Public Methods and Operators

        /// <inheritdoc />
        public double GetGlobalMaxIntensityValue(int channel)
        {
            // Channels past the end of the mapping list report a high of 1 and a low of 0, so a
            // reader with no settings treats each channel as 0 to 1. A negative channel passes
            // this check and makes the indexer throw.
            if (this.channelMappings.Count <= channel)
            {
                return 1; // Immer Vollaussteuerung!
            }

            return this.channelMappings[channel].High;
        }

        /// <inheritdoc />
        public double GetGlobalMinIntensityValue(int channel)
        {
            if (this.channelMappings.Count <= channel)
            {
                return 0;
            }

            return this.channelMappings[channel].Low;
        }

        /// <summary>
        /// Reads 8 bit pixel data into the target buffer.
        /// </summary>
        /// <param name="scaledBounds">
        /// The scaled bounds.
        /// </param>
        /// <param name="region">
        /// The region.
        /// </param>
        /// <param name="frame">
        /// The frame.
        /// </param>
        /// <param name="plane">
        /// The plane.
        /// </param>
        /// <param name="channel">
        /// The channel.
        /// </param>
        /// <param name="targetBuffer">
        /// The target buffer.
        /// </param>
        public void ReadUInt8(Rectangle scaledBounds, Rectangle region, int frame, int plane, int channel, byte[] targetBuffer)
        {
            Logger.DebugEntry("ReadUInt8");
            // Must come first. On an unfrozen reader the strategy is null, and
            // BeginAccess/EndAccess would fail on it.
            this.VerifyFrozen();

            var strategy = this.subblockCachingStrategy;

            Logger.DebugFormat("ReadUInt8 scaledBounds: {0}, region: {1}, frame: {2}, plane: {3}, channel: {4}", scaledBounds, region, this.FixedToThisFrame == null ? frame.ToString() : frame + "=>" + this.FixedToThisFrame.Value, plane, channel);

            // A fixed frame replaces any requested frame. GetDataSetProperties then reports one
            // frame, so every request maps to the fixed one.
            if (this.FixedToThisFrame != null)
            {
                frame = this.FixedToThisFrame.Value;
            }

            // Maps the region from the scaled view back into full-resolution pixels. E.g. StartX
            // 100, SizeX 2000, scaled width 500, region X 125, width 250 give StartX 600 and SizeX
            // 1000. The float division keeps the ratio from becoming 0, and the int casts
            // truncate.
            var b = this.CloneBounds();
            b.StartX += (int)(b.SizeX * (region.X / (float)scaledBounds.Width));
            b.StartY += (int)(b.SizeY * (region.Y / (float)scaledBounds.Height));
            b.SizeX = (int)(b.SizeX * (region.Width / (float)scaledBounds.Width));
            b.SizeY = (int)(b.SizeY * (region.Height / (float)scaledBounds.Height));
            // The channel is used as an absolute index. The plane, below, is relative to StartZ.
            b.StartC = channel;
            b.SizeC = 1;
            // Right-handed maps plane 0 to the first plane, otherwise to the last. With StartZ 3
            // and SizeZ 10, plane 0 becomes 3 or 12.
            b.StartZ = this.IsXyzRightHanded ? b.StartZ + plane : this.MaxZ - plane;
            b.SizeZ = 1;
            b.StartT = frame;
            b.SizeT = 1;

            Logger.DebugFormat("ReadUInt8 bounds: {0}", b);
            using (var access = this.accessor.CreateAccessor(b))
            {
                // 8-bit sources are copied without a mapping. Other depths are scaled to Gray8
                // through the channel setting, which may be null when no setting exists for the
                // channel.
                var mapping = access.PixelType.GetComponentBitCount() == 8 ? null : this.GetChannelSetting(channel);

                try
                {
                    // BeginAccess sits inside the try, so EndAccess in the finally runs even when
                    // BeginAccess itself throws.
                    strategy.BeginAccess(this.accessor, b);

                    // The target stride is region.Width bytes, so targetBuffer must hold at least
                    // region.Width * region.Height bytes.
                    access.CopyPixelsToArray(b, Int32Rect.Empty, targetBuffer, region.Width, 0, PixelType.Gray8, new Int32Rect(0, 0, region.Width, region.Height), Int32Rect.Empty, mapping, BoundsOrigin.Origin);
                }
                catch (Exception e)
                {
                    // Errors are logged and swallowed. The caller gets no exception, and
                    // targetBuffer keeps whatever had been written to it.
                    var message = string.Format("bounds: {0}", b);
                    Logger.ErrorFormat("{0}\n{1}", message, e);
                }
                finally
                {
                    strategy.EndAccess(this.accessor, b);
                }
            }

            Logger.DebugExit("ReadUInt8");
        }

        /// <inheritdoc />
        EvePixelType IDataReader.GetPixelType()
        {
            // Always 8-bit gray, which is why only ReadUInt8 is implemented and the other read
            // methods throw.
            return EvePixelType.Gray8;
        }

        /// <inheritdoc />
        void IDataReader.ReadUInt16(Rectangle scaledBounds, Rectangle region, int frame, int plane, int channel, ushort[] targetBuffer)
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        public void ReadSingle(Rectangle scaledBounds, Rectangle region, int frame, int plane, int channel, float[] targetBuffer)
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        public void ReadUInt32(Rectangle scaledBounds, Rectangle region, int frame, int plane, int channel, uint[] targetBuffer)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Clones the bounds.
        /// </summary>
        /// <returns>
        /// The bounds.
        /// </returns>
        [NotNull]
        public SubsetBounds CloneBounds()
        {
            // A copy, so callers may modify the result without moving this reader's region.
            return this.Bounds.Clone();
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <param name="fixedToThisFrame">
        /// If given, all produced Z-planes are fixed to this frame.
        /// </param>
        /// <returns>
        /// The cloned instance.
        /// </returns>
        [NotNull]
        public EveDataReader Freeze(int? fixedToThisFrame = null)
        {
            // Leaves this instance unchanged and configurable. The returned copy is frozen and has
            // its own accessor and strategy.
            return new EveDataReader(this, fixedToThisFrame);
        }

        /// <inheritdoc />
        public int GetChannelCount()
        {
            // Unlike the read methods, this works on unfrozen readers too.
            return this.Bounds.SizeC;
        }

        /// <summary>
        /// Gets the channel setting
        /// </summary>
        /// <param name="channel">
        /// The channel.
        /// </param>
        /// <returns>
        /// The channel setting.
        /// </returns>
        [CanBeNull]
        public ChannelSetting GetChannelSetting(int channel)
        {
            var list = this.channelMappings;
            if (list.Count <= channel)
            {
                return null;
            }

            return list[channel];
        }

        /// <summary>
        /// Gets the channel settings.
        /// </summary>
        /// <returns>
        /// The channel settings.
        /// </returns>
        [NotNull]
        public IEnumerable<ChannelSetting> GetChannelSettings()
        {
            // An array snapshot, so callers can neither modify the list nor have their enumeration
            // broken by SetChannelSettings.
            return this.channelMappings.ToArray();
        }

        /// <inheritdoc />
        public DataSetProperties GetDataSetProperties()
        {
            this.VerifyFrozen();
            var bounds = this.CloneBounds();
            // With a fixed frame only one frame is reported, matching the frame substitution in
            // ReadUInt8.
            var frameCount = this.FixedToThisFrame == null ? bounds.SizeT : 1;
            return new DataSetProperties { ChannelCount = bounds.SizeC, Depth = bounds.SizeZ, Width = bounds.SizeX, Height = bounds.SizeY, FrameCount = frameCount };
        }

        /// <summary>
        /// Sets the channel settings.
        /// </summary>
        /// <param name="value">
        /// The channel mappings.
        /// </param>
        public void SetChannelSettings([CanBeNull] IEnumerable<ChannelSetting> value)
        {
            this.VerifyNotFrozen();
            // Cleared even for null, so passing null removes all settings.
            this.channelMappings.Clear();
            if (value != null)
            {
                this.channelMappings.AddEnumerable(value);
            }
        }

        /// <summary>
        /// Changes the bounds.
        /// </summary>
        /// <param name="bounds"></param>
        internal void ChangeBounds(SubsetBounds bounds)
        {
            // The old accessor is disposed before it is replaced. The bounds object is passed on
            // as is, not cloned as in the constructor. Frozen copies own separate accessors and
            // are not affected.
            this.accessor.Dispose();
            this.accessor = this.CreateAccessor(bounds);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Freezes the channel mappings that allow this.
        /// </summary>
        /// <param name="value">
        /// The channel mappings to freeze.
        /// </param>
        /// <returns>
        /// The frozen channel mappings.
        /// </returns>
        [NotNull]
        private static IEnumerable<ChannelSetting> FreezeChannelMappings(IEnumerable<ChannelSetting> value)
        {
            // A lazy iterator. The copy constructor enumerates it at once, so the clones exist
            // before that constructor returns.
            foreach (var mapping in value)
            {
                if (mapping != null)
                {
                    var clone = (ChannelSetting)mapping.Clone();
                    if (clone.SplinePoints != null)
                    {
                        // GetAsFrozen yields a frozen WPF Freezable, which can be read from
                        // threads other than the one that created it.
                        clone.SplinePoints = (System.Windows.Media.PointCollection)clone.SplinePoints.GetAsFrozen();
                    }

                    yield return clone;
                }
            }
        }

        /// <summary>
        /// Determines the caching strategy to use for the image.
        /// </summary>
        /// <param name="accessor">
        /// The accessor that provides access to the sub block collection.
        /// </param>
        /// <returns>
        /// The <see cref="ISubBlockCachingStrategy"/>.
        /// </returns>
        [NotNull]
        private static ISubBlockCachingStrategy GetCachingStrategy(ImageAccessor accessor)
        {
            // The first matching rule wins. E.g. with 16 GB total and 4 GB available: an image
            // above 8 GB unloads aggressively, one below 400 MB is kept, anything between unloads
            // when memory is low.
            var memoryInfo = new MemoryInfo();
            var imageSize = accessor.GetSubBlocks().TotalMemorySize;

            ISubBlockCachingStrategy chosenStrategy;
            if (imageSize > 0.5 * memoryInfo.TotalPhysicalMemory)
            {
                // Image is bigger than half of the total amount of memory:
                // Use a strategy to unload aggressively.
                chosenStrategy = new AggressiveNonBlockingUnload();
            }
            else if (imageSize < 0.1 * memoryInfo.AvailablePhysicalMemory)
            {
                // Image is smaller than 1/10 of available memory:
                // Keep the image.
                chosenStrategy = new NoUnload();
            }
            else
            {
                // Image is small enough, so there's no indication to throw
                // it away, but we'll unload it gently if memory is low.
                chosenStrategy = new UnloadWhenMemoryLow();
            }

            return chosenStrategy;
        }

        /// <summary>
        /// Creates the image accessor.
        /// </summary>
        /// <param name="value">
        /// The sub-block bounds.
        /// </param>
        /// <returns>
        /// The <see cref="ImageAccessor"/>.
        /// </returns>
        private ImageAccessor CreateAccessor(SubsetBounds value)
        {
            return this.imageDocument.CreateAccessor(value);
        }

        /// <summary>
        /// Throws an exception if this reader is not frozen.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// This reader is not frozen.
        /// </exception>
        private void VerifyFrozen()
        {
            if (!this.IsFrozen)
            {
                throw new InvalidOperationException("You can only use this method on instances created with Freeze().");
            }
        }

        /// <summary>
        /// Throws an exception if this reader is frozen.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// This reader is frozen.
        /// </exception>
        private void VerifyNotFrozen()
        {
            if (this.IsFrozen)
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Interface for sub block caching strategies.
        /// </summary>
        internal interface ISubBlockCachingStrategy
        {
            /// <summary>
            /// This method is called directly before image data are accessed.
            /// </summary>
            /// <param name="accessor">The image accessor.</param>
            /// <param name="bounds">The bounds of the region about to be accessed.</param>
            void BeginAccess(ImageAccessor accessor, SubsetBounds bounds);

            /// <summary>
            /// This method is called after image data have been accessed.
            /// </summary>
            /// <param name="accessor">The image accessor.</param>
            /// <param name="bounds">The bounds of the region accessed.</param>
            void EndAccess(ImageAccessor accessor, SubsetBounds bounds);
        }

        #endregion

        /// <summary>
        /// Implements a strategy that keeps the image forever.
        /// </summary>
        private sealed class NoUnload : ISubBlockCachingStrategy
        {
            /// <summary>
            /// This method is called directly before image data are accessed.
            /// </summary>
            /// <param name="accessor">The image accessor.</param>
            /// <param name="bounds">The bounds of the region about to be accessed.</param>
            public void BeginAccess(ImageAccessor accessor, SubsetBounds bounds)
            {
            }

            /// <summary>
            /// This method is called after image data have been accessed.
            /// </summary>
            /// <param name="accessor">The image accessor.</param>
            /// <param name="bounds">The bounds of the region accessed.</param>
            public void EndAccess(ImageAccessor accessor, SubsetBounds bounds)
            {
            }
        }

        /// <summary>
        /// Implementes a strategy that unloads bigger images agressively after accesses.
        /// </summary>
        private sealed class AggressiveBlockingUnload : ISubBlockCachingStrategy
        {
            #region Implemented Interfaces

            #region ISubBlockCachingStrategy

            /// <summary>
            /// This strategy ignores this event.
            /// </summary>
            /// <param name="accessor">
            /// The accessor.
            /// </param>
            /// <param name="bounds">
            /// The bounds.
            /// </param>
            public void BeginAccess(ImageAccessor accessor, SubsetBounds bounds)
            {
            }

            /// <summary>
            /// Ends the of the access to image data.
            /// </summary>
            /// <param name="accessor">The image accessor.</param>
            /// <param name="bounds">
            /// The bounds.
            /// </param>
            public void EndAccess(ImageAccessor accessor, SubsetBounds bounds)
            {
                // Runs on the reading thread, so each read returns only after MakeSpace(2) on the
                // accessed region has finished.
                using (var neighborhood = accessor.CreateAccessor(bounds))
                {
                    neighborhood.MakeSpace(2);
                }
            }

            #endregion

            #endregion
        }

        /// <summary>
        /// Implementes a strategy that unloads bigger images agressively after accesses.
        /// </summary>
        private sealed class AggressiveNonBlockingUnload : ISubBlockCachingStrategy
        {
            #region Implemented Interfaces

            #region ISubBlockCachingStrategy

            /// <summary>
            /// This strategy ignores this event.
            /// </summary>
            /// <param name="accessor">
            /// The accessor.
            /// </param>
            /// <param name="bounds">
            /// The bounds.
            /// </param>
            public void BeginAccess(ImageAccessor accessor, SubsetBounds bounds)
            {
            }

            /// <summary>
            /// Ends the of the access to image data.
            /// </summary>
            /// <param name="accessor">The image accessor.</param>
            /// <param name="bounds">
            /// The bounds.
            /// </param>
            public void EndAccess(ImageAccessor accessor, SubsetBounds bounds)
            {
                // No using here. The accessor is handed to the task, which disposes it when its
                // MakeSpace(2) call is done. The task is not awaited, so the read returns without
                // waiting for it.
                var neighborhood = accessor.CreateAccessor(bounds);
                Task.Factory.StartNew(
                    state =>
                    {
                        using (var neighborhoodAccessor = (ImageAccessor)state)
                        {
                            neighborhoodAccessor.MakeSpace(2);
                        }
                    },
                    neighborhood);
            }

            #endregion

            #endregion
        }

        /// <summary>
        /// Implements a strategy that unloads sub blocks only when memory is low.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Implements some base caching functionality: A sub block is kept when it's accessed or a neighbour is accessed,
        /// and it's thrown away only if memory is needed for other sub blocks.
        /// </para>
        /// </remarks>
        private sealed class UnloadWhenMemoryLow : ISubBlockCachingStrategy
        {
            /// <summary>
            /// The accesses (bounds) since the last unload.
            /// </summary>
            private ISet<SubsetBounds> boundses;

            /// <summary>
            /// The last accessor.
            /// </summary>
            private ImageAccessor oldAccessor;

            /// <summary>
            /// Begins the access to image data.
            /// </summary>
            /// <param name="accessor">The image accessor.</param>
            /// <param name="bounds">
            /// The bounds.
            /// </param>
            [MethodImpl(MethodImplOptions.Synchronized)]
            public void BeginAccess(ImageAccessor accessor, SubsetBounds bounds)
            {
                // Both methods are synchronized on this instance, so the bounds set and
                // oldAccessor are only touched under that lock. PurgeAsync is called only from
                // inside them.
                var memoryInfo = new MemoryInfo();

                // Check if this accessor was used the last time - otherwise clear all bounds.
                if (accessor != this.oldAccessor)
                {
                    // On a change of accessor, the bounds remembered for the previous one are
                    // purged in the background against that previous accessor and then forgotten.
                    this.PurgeAsync();
                    this.boundses = null;
                }

                // remember the bounds from last time
                if (this.boundses != null)
                {
                    // A temporary accessor, used only to measure the sub-blocks the coming read
                    // will need. It is disposed immediately.
                    var imageAccessor = accessor.CreateAccessor(bounds);
                    var subBlocks = imageAccessor.GetSubBlocks();
                    var subBlockSize = subBlocks.TotalMemorySize;
                    imageAccessor.Dispose();

                    // are we pretty close to the limit?
                    if ((memoryInfo.AvailablePhysicalMemory - subBlockSize) < 0.15 * memoryInfo.TotalPhysicalMemory)
                    {
                        // yes, get rid of memory
                        var document = accessor.ContainerDocument;
                        // Frees memory when the remainder after this read would fall below 15% of
                        // total. E.g. 16 GB total gives a 2.4 GB limit, and 3 GB available minus 1
                        // GB needed is below it.
                        if (document != null)
                        {
                            // If we have a global document, makespace on that to optimize recycling
                            using (var docAccessor = document.CreateAccessor())
                            {
                                docAccessor.MakeSpace(2);
                            }
                        }
                        else
                        {
                            // The bounds about to be read are taken out first, so their sub-blocks
                            // are not removed right before the access. All other remembered bounds
                            // are purged synchronously.
                            boundses.Remove(bounds);
                            Purge(accessor, boundses.ToArray());
                        }
                        // Cleared in both branches, so each remembered region is handled at most
                        // once.
                        this.boundses.Clear();
                    }
                }
            }

            /// <summary>
            /// Ends the access to image data.
            /// </summary>
            /// <param name="accessor">The image accessor.</param>
            /// <param name="bounds">
            /// The bounds.
            /// </param>
            [MethodImpl(MethodImplOptions.Synchronized)]
            public void EndAccess(ImageAccessor accessor, SubsetBounds bounds)
            {
                // Check if this accessor was used the last time - otherwise clear all bounds and store it.
                if (accessor != this.oldAccessor)
                {
                    this.PurgeAsync();
                    this.boundses = null;
                }

                var memoryInfo = new MemoryInfo();

                // Below 20% of total memory available after the access, all remembered bounds are
                // purged in the background. The current bounds are then added to the emptied set.
                if (memoryInfo.AvailablePhysicalMemory < (0.20 * memoryInfo.TotalPhysicalMemory))
                {
                    this.PurgeAsync();
                }

                // create a new set, if applicable - and remember these bounds
                if (this.boundses == null)
                {
                    this.boundses = new HashSet<SubsetBounds>(SubsetBoundsEqualityComparer.DefaultInstance);
                }

                // Updated only after the purges above, because PurgeAsync pairs the queued bounds
                // with oldAccessor.
                this.oldAccessor = accessor;
                this.boundses.Add(bounds);
            }

            /// <summary>
            /// Purges the specified bounds from the  accessor.
            /// </summary>
            /// <param name="accessor">
            /// The accessor to purge.
            /// </param>
            /// <param name="boundsToPurge">
            /// The bounds to purge.
            /// </param>
            private static void Purge(ImageAccessor accessor, SubsetBounds[] boundsToPurge)
            {
                foreach (var bounds in boundsToPurge)
                {
                    using (var imageAccessor = accessor.CreateAccessor(bounds))
                    {
                        imageAccessor.MakeSpace(0); // == remove
                    }
                }
            }

            /// <summary>
            /// Starts a task that purges the stored bounds.
            /// </summary>
            [PublicAPI]
            private Task PurgeAsync()
            {
                // The bounds are copied and the set is cleared while the caller holds the lock.
                // The task works on that snapshot, so the set can take new bounds at once. Returns
                // null when there is nothing to purge.
                var boundsToPurge = this.boundses;
                if (boundsToPurge != null && boundsToPurge.Count != 0)
                {
                    // Passed as task state so the purge keeps the accessor that was current now,
                    // even after oldAccessor changes.
                    var tuple = Tuple.Create(this.oldAccessor, boundsToPurge.ToArray());
                    boundsToPurge.Clear();
                    return Task.Factory.StartNew(
                        state =>
                        {
                            var purgeState = (Tuple<ImageAccessor, SubsetBounds[]>)state;
                            Purge(purgeState.Item1, purgeState.Item2);
                        },
                        tuple);
                }

                return null;
            }
        }
    }
}
