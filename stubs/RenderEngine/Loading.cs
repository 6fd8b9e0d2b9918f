// Stand-in for the volume rendering engine's data loading (arivis.eve.model): an active model
// reads every plane of every channel through its data reader on a worker thread, the current
// time point first and then the others, and reports how far it has got. Loading can be paused.
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

namespace arivis.eve.model
{
    public partial class EveModel
    {
        private readonly ManualResetEventSlim notPaused = new ManualResetEventSlim(true);

        private CancellationTokenSource loading;

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        /// <summary>
        /// Starts reading the data set of the reader; a reader of other than 8-bit data is not
        /// read by the stand-in.
        /// </summary>
        public void SetDataModelActive()
        {
            this.IsDataModelActive = true;
            var reader = this.DataReader;
            if (reader == null || reader.GetPixelType() != EvePixelType.Gray8)
            {
                return;
            }

            this.loading = new CancellationTokenSource();
            var token = this.loading.Token;
            var frame = this.RenderSettings.CurrentFrame;
            Task.Run(() => this.Load(reader, reader.GetDataSetProperties(), frame, token), token);
        }

        public void SetDataModelInactive()
        {
            this.IsDataModelActive = false;
            this.loading?.Cancel();
        }

        internal void PauseLoading()
        {
            this.notPaused.Reset();
        }

        internal void ResumeLoading()
        {
            this.notPaused.Set();
        }

        private void Load(IDataReader reader, DataSetProperties data, int currentFrame, CancellationToken token)
        {
            var planes = data.ChannelCount * data.Depth;
            var whole = new Rectangle(0, 0, data.Width, data.Height);
            var buffer = new byte[data.Width * data.Height];
            var others = Math.Max(0, data.FrameCount - 1);
            var current = 0f;
            var fetched = 0;
            for (var t = -1; t < data.FrameCount; t++)
            {
                var frame = t < 0 ? currentFrame : t;
                if (t == currentFrame)
                {
                    continue;
                }

                for (var i = 0; i < planes; i++)
                {
                    this.notPaused.Wait(token);
                    reader.ReadUInt8(whole, whole, frame, i % data.Depth, i / data.Depth, buffer);
                    if (t < 0)
                    {
                        current = (i + 1f) / planes;
                    }
                    else
                    {
                        fetched++;
                    }

                    var prefetch = others == 0 ? 1f : fetched / (float)(planes * others);
                    this.ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(current, prefetch));
                }
            }
        }
    }
}
