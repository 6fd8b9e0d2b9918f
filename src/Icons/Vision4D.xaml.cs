namespace Zenlelio.Micro.ArivisViewer.Icons
{
    /// <summary>
    /// The icon of the pipeline tab: a blank placeholder.
    /// </summary>
    public partial class Vision4D
    {
        public Vision4D()
        {
            InitializeComponent();
        }
    }
}
