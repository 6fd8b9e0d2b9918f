/*
 * Holds the ordered keyframe entries of a render series together with its output size, frame rate
 * and length. It also exposes list-editing commands for WPF binding, each taking the entry index
 * as its parameter. Length and FrameCount are kept consistent through the FPS in effect when
 * either one is set.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Zenlelio.Micro.EvtaLix.CalleVo.Correlative
{
    public class CwsRenderseries : ObservableCollection<CwsRenderseriesEntry>
    {
        #region Properties

        private float length;

        public float Length
        {
            get => length;
            set
            {
                // Length is snapped to a whole frame count: 1.01 s at 30 FPS gives 30 frames and a
                // stored length of 1.0 s. Changing FPS afterwards updates neither value.
                frames = (int)(value * FPS);
                length = frames / (float)FPS;
            }
        }

        private int frames;

        public int FrameCount
        {
            get => frames;
            set
            {
                frames = value;
                length = frames / (float)FPS;
            }
        }

        public int FPS { get; set; } = 30;
        public int Width { get; set; } = 1920;
        public int Height { get; set; } = 1080;

        public ICommand RemoveEntry
        {
            get
            {
                // Each read returns a new RelayCommand. The parameter must be a boxed int, and an
                // index of -1 (no selection) disables removal.
                return new RelayCommand((o) =>
                {
                    this.RemoveAt((int)o);
                }, e =>
                {
                    return Count > 0 && e != null && (int)e > -1;
                });
            }
        }

        public ICommand ClearList
        {
            get
            {
                // The list is cleared only after a Yes in the confirmation box shown over the main
                // window.
                return new RelayCommand((o) =>
                {
                    var title = Localizer.Instance.GetString("Image3dPositionListSeriesControl_RemoveAllCaption", "Clear list");
                    var message = Localizer.Instance.GetString("Image3dPositionListSeriesControl_RemoveAllMessage", "Do you really want to remove all items from the position list?");
                    var res = Zenlelio.Micro.Controls.ExtendedMessageBox.Show(System.Windows.Application.Current.MainWindow, message,
                                title, System.Windows.MessageBoxButton.YesNo);

                    if (res == System.Windows.MessageBoxResult.Yes)
                    {
                        this.Clear();
                    }
                }, e =>
                {
                    return Count > 0;
                });
            }
        }

        public ICommand MoveUp
        {
            get
            {
                return new RelayCommand((o) =>
                {
                    Move((int)o, (int)o - 1);
                }, e =>
                {
                    return Count > 1 && e != null && (int)e > 0;
                });
            }
        }

        public ICommand MoveDown
        {
            get
            {
                return new RelayCommand((o) =>
                {
                    Move((int)o, (int)o + 1);
                }, e =>
                {
                    // Enabled only when a selected index lies below the last position.
                    return Count > 1 && e != null && (int)e != -1 && (int)e < Count - 1;
                });
            }
        }

        #endregion Properties
    }
}
