/*
 * One view model serves as data context for the control's whole life, while the controller
 * wrapping it is built in the constructor, kept or rebuilt on load and dropped on every unload. On
 * load, the engine's internal controller is awaited first, then given the scene panel as its
 * render target and the manipulation handler, and only then initialized and told to select the
 * first slave. Manipulation events are marshalled back to the control's dispatcher before the
 * controller sees them. The keyframe buttons edit the model's render series by list index, and a
 * snapshot opens as a new document.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using arivis.amber.desktop.Tools;
using Zenlelio.Micro.CorrelativeWorkspace;
using Zenlelio.Micro.CorrelativeWorkspace.GUI.ViewModels;
using Zenlelio.Micro.EvtaLix.CalleVo.Correlative;
using Zenlelio.Micro.EvtaLix.Controls.Cws.Shared;

namespace Zenlelio.Micro.EvtaLix.Controls
{
    /// <summary>
    /// The correlative workspace's 3D view: starts the scene engine when shown, hands the user's
    /// drags to the controller (with Ctrl held they move the selected volume, otherwise the scene)
    /// and offers the keyframe, export and snapshot calls. Leaving the view saves the 3D settings
    /// and stops the engine.
    /// </summary>
    public partial class Correlative3DViewControl : UserControl
    {
        /// <summary>
        /// Created once and never replaced, so the volumes, poses and render series it holds
        /// survive an unload and reload even though the controller around it does not.
        /// </summary>
        private readonly Correlative3dViewModel model = new Correlative3dViewModel();

        public Correlative3DViewControl()
        {
            InitializeComponent();
            this.DataContext = this.model;
            // Built here as well as in OnLoaded so ShowNodes can be called before the control is
            // first loaded; OnLoaded keeps this instance rather than making another.
            this.ViewController = new Correlative3dController(this.model);
            this.Loaded += this.OnLoaded;
            this.Unloaded += this.OnUnloaded;
        }

        internal Correlative3dController ViewController { get; private set; }

        /// <summary>
        /// Shows the two workspace nodes, aligned, with the slave selected.
        /// </summary>
        public void ShowNodes(int masterNodeId, int slaveNodeId)
        {
            var workspace = (CwsDocument)ApplicationServiceProvider.Instance.GetService<ICorrelativeWorkspaceInfoService>().CorrelativeWorkspace;
            this.ViewController.LoadVolume(masterNodeId, slaveNodeId, AutomaticAlignmentHelper.GatherAlignmentInformation(workspace, masterNodeId, slaveNodeId));
            this.ViewController.SelectFirstSlave();
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Null only after OnUnloaded, so a control that is loaded again gets a fresh
            // controller over the same model.
            this.ViewController = this.ViewController ?? new Correlative3dController(this.model);
            // The lines below use AmberController, so they come after this await, and the render
            // target and handler are set before Initialize runs.
            await this.ViewController.CreateInternalController();
            this.ViewController.AmberController.SetRenderTarget(this.scenePanel.Handle);
            this.ViewController.AmberController.SceneManipulated += this.OnSceneManipulated;
            this.ViewController.Initialize();
            this.ViewController.SelectFirstSlave();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Saving needs exactly the master and the slave; with any other count the settings are
            // not written.
            if (this.model.IsValidWorkspace)
            {
                this.ViewController.SaveModel();
            }

            this.ViewController.Unhook();
            this.ViewController.DestroyInternal();
            // Null marks the view as torn down: the manipulation handler then does nothing, and
            // the next Loaded builds a new controller.
            this.ViewController = null;
        }

        private void OnSceneManipulated(object sender, SceneManipulatedEventArgs e)
        {
            // Invoke runs the body on the control's thread and waits for it, so Keyboard.Modifiers
            // and the controller are read there whatever thread raised the event.
            this.Dispatcher.Invoke(() =>
            {
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    this.ViewController?.UpdateVolumeTransform(e);
                }
                else
                {
                    this.ViewController?.UpdateSceneNavigationState(e);
                }
            });
        }

        private void AddKeyframe_Click(object sender, RoutedEventArgs e)
        {
            // Appends after the last keyframe: with 3 keyframes the new entry gets index 3.
            this.ViewController.AddNewCwsRenderseriesEntry(this.model.CurrentRenderseries.Count);
        }

        private void InsertKeyframe_Click(object sender, RoutedEventArgs e)
        {
            // With no selection SelectedIndex is -1, which Max turns into 0, so the new keyframe
            // goes first.
            this.ViewController.InsertNewCwsRenderseriesEntry(System.Math.Max(0, this.keyframeList.SelectedIndex));
        }

        private void RemoveKeyframe_Click(object sender, RoutedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, and then nothing is removed.
            if (this.keyframeList.SelectedIndex >= 0)
            {
                this.ViewController.RemoveNewCwsRenderseriesEntry(this.keyframeList.SelectedIndex);
            }
        }

        /// <summary>
        /// A series needs two keyframes to blend between.
        /// </summary>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            if (this.model.CurrentRenderseries.Count > 1)
            {
                CwsRenderseriesCreator.RunExport(this);
            }
        }

        private async void Snapshot_Click(object sender, RoutedEventArgs e)
        {
            // The snapshot is sized from the scene panel's Width and Height.
            var snapshot = await CreateCwsSnapshotCommand.CreateCwsSnapshot(this.ViewController, this.scenePanel.Width, this.scenePanel.Height);
            OpenDocumentsManager.Instance.AddDocument(snapshot.WithAppDispatcher());
        }
    }
}
