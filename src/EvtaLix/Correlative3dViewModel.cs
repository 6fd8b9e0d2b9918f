using System.Collections.Generic;
using System.IO;
using arivis.amber;
using SharpDX;
using Zenlelio.Micro.EvtaLix;
using Zenlelio.Micro.EvtaLix.CalleVo.Correlative;

namespace Zenlelio.Micro.CorrelativeWorkspace.GUI.ViewModels
{
    /// <summary>
    /// State of the correlative 3D view: the master and slave volumes, the selected volume, the
    /// scene and camera poses, the display options and the render series. The Background colour is
    /// held in a plain field, so the class loads where WPF is missing.
    /// </summary>
    public class Correlative3dViewModel : BindableObject
    {
        private List<Correlative3dVolume> volumes = new List<Correlative3dVolume>();
        private Correlative3dVolume selectedVolume;
        private bool hasChanges;
        private Pose scenePose = Pose.Identity;
        private Vector3 sceneScale = Vector3.One;
        private Vector3 sceneCenter = Vector3.Zero;
        private Pose currentCamera = Pose.Identity;
        private object background;
        private bool isBoxVisible = true;

        /// <summary>
        /// The master at index 0 and the slave at index 1.
        /// </summary>
        public List<Correlative3dVolume> Volumes
        {
            get => this.volumes;
            set
            {
                this.volumes = value;
                this.OnPropertyChanged(nameof(this.Volumes));
                this.OnPropertyChanged(nameof(this.IsValidWorkspace));
            }
        }

        public bool IsValidWorkspace => this.volumes != null && this.volumes.Count == 2;

        public Correlative3dVolume SelectedVolume
        {
            get => this.selectedVolume;
            set
            {
                this.selectedVolume = value;
                this.OnPropertyChanged(nameof(this.SelectedVolume));
            }
        }

        /// <summary>
        /// Set by edits that the saved 3D settings should keep; cleared by Save3dSettings.
        /// </summary>
        public bool HasChanges
        {
            get => this.hasChanges;
            set
            {
                this.hasChanges = value;
                this.OnPropertyChanged(nameof(this.HasChanges));
            }
        }

        public Pose ScenePose
        {
            get => this.scenePose;
            set
            {
                this.scenePose = value;
                this.OnPropertyChanged(nameof(this.ScenePose));
            }
        }

        public Vector3 SceneScale
        {
            get => this.sceneScale;
            set
            {
                this.sceneScale = value;
                this.OnPropertyChanged(nameof(this.SceneScale));
            }
        }

        public Vector3 SceneCenter
        {
            get => this.sceneCenter;
            set
            {
                this.sceneCenter = value;
                this.OnPropertyChanged(nameof(this.SceneCenter));
            }
        }

        public Pose CurrentCamera
        {
            get => this.currentCamera;
            set
            {
                this.currentCamera = value;
                this.OnPropertyChanged(nameof(this.CurrentCamera));
            }
        }

        public System.Windows.Media.Color Background
        {
            get => this.background is System.Windows.Media.Color c ? c : System.Windows.Media.Colors.Black;
            set
            {
                this.background = value;
                this.OnPropertyChanged(nameof(this.Background));
            }
        }

        public bool IsBoxVisible
        {
            get => this.isBoxVisible;
            set
            {
                this.isBoxVisible = value;
                this.OnPropertyChanged(nameof(this.IsBoxVisible));
            }
        }

        public CwsRenderseries CurrentRenderseries { get; } = new CwsRenderseries();

        /// <summary>
        /// Puts scene, zoom and camera back where a new view starts.
        /// </summary>
        public void ResetToDefaultView()
        {
            this.ScenePose = Pose.Identity;
            this.SceneScale = Vector3.One;
            this.SceneCenter = Vector3.Zero;
            this.CurrentCamera = Pose.Identity;
        }

        /// <summary>
        /// Writes each volume's 3D settings to "&lt;workspace name&gt;_data/&lt;node id&gt;.cz3dr" beside the
        /// workspace file, where Correlative3dController reads them back. A workspace without a file
        /// keeps nothing.
        /// </summary>
        public void Save3dSettings()
        {
            var file = ApplicationServiceProvider.Instance.GetService<ICorrelativeWorkspaceInfoService>()?.CorrelativeWorkspace?.FileInfo;
            if (file == null || this.volumes == null)
            {
                return;
            }

            string path = Path.Combine(file.Directory.FullName, Path.GetFileNameWithoutExtension(file.FullName) + "_data");
            Directory.CreateDirectory(path);

            foreach (var volume in this.volumes)
            {
                var storage = new XStorage("Render3dSettings");
                volume.SaveToXml(storage);
                storage.Element.Save(Path.Combine(path, volume.CwsNodeId + ".cz3dr"));
            }

            this.HasChanges = false;
        }
    }
}
