namespace Zenlelio.Micro.EvtaLix.CalleVo
{
    using System;

    /// <summary>
    /// Contain information about the channel, that changed its visibility.
    /// </summary>
    internal class ChannelVisibilityChangedEventArgs : EventArgs
    {
        #region Private Fields

        /// <summary>
        /// The index of the changed channel.
        /// </summary>
        private readonly int channelIndex;

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="ChannelVisibilityChangedEventArgs"/> class.
        /// </summary>
        /// <param name="channelIndex">
        /// The index of the channel, that changed.
        /// </param>
        public ChannelVisibilityChangedEventArgs(int channelIndex)
        {
            // The index is stored as given, without a range check, so handlers must check it
            // against their own channel count.
            this.channelIndex = channelIndex;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the index of the changed channel.
        /// </summary>
        public int ChannelIndex
        {
            // The value is fixed at construction, so one instance can be handed to every handler
            // of the event.
            get { return this.channelIndex; }
        }

        #endregion
    }
}
