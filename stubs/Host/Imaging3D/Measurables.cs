// Stand-in for the host application's 3D measurements (Zenlelio.Micro.Imaging3D.ViewModels): a
// measurement is a list of points made with a tool; the collection holds the view's measurements,
// the current one and how they are shown. Both tell their listeners of every change. The points
// (WPF values) are kept as plain objects, so the classes still load where WPF is missing.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Media3D;

namespace Zenlelio.Micro.Imaging3D.ViewModels
{
    public enum Render3dMeasurementTool
    {
        None,
        Spot,
        Distance,
        Angle,
        Polyline,
        Polygon
    }

    public partial class Render3dMeasurable : BindableObject, INotifyCollectionChanged
    {
        private readonly List<object> points = new List<object>();

        private int currentIndex = -1;

        public Render3dMeasurable(int identifier, Render3dMeasurementTool tool)
        {
            this.Identifier = identifier;
            this.Tool = tool;
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public int Identifier { get; }

        public Render3dMeasurementTool Tool { get; }

        public string Name { get; set; }

        public int Count => this.points.Count;

        /// <summary>
        /// The index of the selected point, or -1 for none.
        /// </summary>
        public int CurrentIndex { get => this.currentIndex; set => this.Set(ref this.currentIndex, value); }

        /// <summary>
        /// A point in the image's world space, in micrometres.
        /// </summary>
        public Point3D this[int index]
        {
            get => (Point3D)this.points[index];
            set
            {
                this.points[index] = value;
                this.CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        public void Add(Point3D point)
        {
            this.points.Add(point);
            this.CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }

    public partial class Render3dMeasurableCollection : ObservableCollection<Render3dMeasurable>
    {
        private int lastIdentifier;
        private bool isVisible = true;
        private bool isTextVisible = true;
        private bool isDrawOnTopEnabled;
        private bool isKeepToolEnabled;
        private Render3dMeasurable currentItem;

        public bool IsVisible { get => this.isVisible; set => this.Set(ref this.isVisible, value); }

        public bool IsTextVisible { get => this.isTextVisible; set => this.Set(ref this.isTextVisible, value); }

        public bool IsDrawOnTopEnabled { get => this.isDrawOnTopEnabled; set => this.Set(ref this.isDrawOnTopEnabled, value); }

        /// <summary>
        /// Whether the tool stays chosen after a measurement is made.
        /// </summary>
        public bool IsKeepToolEnabled { get => this.isKeepToolEnabled; set => this.Set(ref this.isKeepToolEnabled, value); }

        public Render3dMeasurable CurrentItem { get => this.currentItem; set => this.Set(ref this.currentItem, value); }

        /// <summary>
        /// Adds a measurement without points, named after its tool and number.
        /// </summary>
        public Render3dMeasurable AddMeasurable(Render3dMeasurementTool tool)
        {
            var identifier = ++this.lastIdentifier;
            var measurable = new Render3dMeasurable(identifier, tool) { Name = tool + " " + identifier };
            this.Add(measurable);
            return measurable;
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (!Equals(field, value))
            {
                field = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
