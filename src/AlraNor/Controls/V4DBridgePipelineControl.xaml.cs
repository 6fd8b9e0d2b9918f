/*
 * Code-behind for a WPF user control that manages pipeline directories and the visibility of
 * sample pipelines through four routed commands, each paired with a direct routed event whose name
 * it reuses. CanExecute gates only the remove command, and ExecutedRoutedEvent dispatches on the
 * command and forwards each action to the V4DBridgePipelineToolViewModel held in DataContext. The
 * view model owns the directory list and the pipeline tree, while this control only keeps the
 * checked state of its samples toggle. Both handlers assume DataContext is that view model.
 */
using System;
using System.Windows;
using System.Windows.Input;

using Zenlelio.Micro.CoreControls;
using Zenlelio.Micro.CoreControls.CommonFileDialog;
using Zenlelio.Micro.Processing.ViewModels;

namespace Zenlelio.Micro.AlraNor.Controls
{
    /// <summary>
    /// Interaction logic for V4DBridgePipelineControl.xaml
    /// </summary>
    public partial class V4DBridgePipelineControl : ExtendedUserControl
    {
        #region Static Routed Commands and Events

        /// <summary>
        /// Event to add a pipeline directory to the Pipelinelist.
        /// </summary>
        public static readonly RoutedEvent AddPipelineDirectoryEvent = EventManager.RegisterRoutedEvent( "AddPipeline", RoutingStrategy.Direct, typeof( RoutedEventHandler ), typeof( V4DBridgePipelineControl ) );
        /// <summary>
        /// RoutedCommand to add a pipeline directory to the Pipelinelist.
        /// </summary>
        public static readonly RoutedCommand AddPipelineDirectoryCommand = new RoutedCommand( AddPipelineDirectoryEvent.Name, typeof( V4DBridgePipelineControl ) );

        /// <summary>
        /// Event to remove a pipeline directory from the Pipelinelist.
        /// </summary>
        public static readonly RoutedEvent RemovePipelineDirectoryEvent = EventManager.RegisterRoutedEvent( "RemovePipeline", RoutingStrategy.Direct, typeof( RoutedEventHandler ), typeof( V4DBridgePipelineControl ) );
        /// <summary>
        /// RoutedCommand to remove a pipeline directory from the Pipelinelist.
        /// </summary>
        public static readonly RoutedCommand RemovePipelineDirectoryCommand = new RoutedCommand( RemovePipelineDirectoryEvent.Name, typeof( V4DBridgePipelineControl ) );

        /// <summary>
        /// Event to update the current pipelines
        /// </summary>
        public static readonly RoutedEvent UpdatePipelinesEvent = EventManager.RegisterRoutedEvent( "UpdatePipelines", RoutingStrategy.Direct, typeof( RoutedEventHandler ), typeof( V4DBridgePipelineControl ) );
        /// <summary>
        /// RoutedCommand to update the current pipelines
        /// </summary>
        public static readonly RoutedCommand UpdatePipelinesCommand = new RoutedCommand( UpdatePipelinesEvent.Name, typeof( V4DBridgePipelineControl ) );

        /// <summary>
        /// Event to toggle visibility of samples.
        /// </summary>
        public static readonly RoutedEvent ToggleSamplesEvent = EventManager.RegisterRoutedEvent( "ToggleSamples", RoutingStrategy.Direct, typeof( RoutedEventHandler ), typeof( V4DBridgePipelineControl ) );
        /// <summary>
        /// RoutedCommand to toggle visibility of samples.
        /// </summary>
        public static readonly RoutedCommand ToggleSamplesCommand = new RoutedCommand( ToggleSamplesEvent.Name, typeof( V4DBridgePipelineControl ) );

        #endregion
        #region USER

        public V4DBridgePipelineControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only the remove command can be disabled, either when no top-level tree item is selected
        /// or when the selected one is the sample group. Every other command is always enabled.
        /// </summary>
        protected void CanExecute( object sender, CanExecuteRoutedEventArgs e )
        {
            if ( e.Command == RemovePipelineDirectoryCommand )
            {
                var item = ( DataContext as V4DBridgePipelineToolViewModel ).GetSelectedTopLevelTreeItem();

                if ( item == null )
                {
                    e.CanExecute = false;
                    return;
                }

                // The sample group is shown as a top-level item but is not a user directory, so it
                // is excluded by its display name.
                if ( item.Name == "Sample Pipelines" )
                {
                    e.CanExecute = false;
                    return;
                }
            }

            e.CanExecute = true;
        }

        /// <summary>
        /// Compares the command by reference against the four static commands and runs at most one
        /// branch. Any other command is ignored.
        /// </summary>
        protected void ExecutedRoutedEvent( object sender, ExecutedRoutedEventArgs e )
        {
            if ( e.Command == AddPipelineDirectoryCommand )
            {
                // PipelineDirectories is a semicolon-separated list, so "C:\a;C:\b" splits into
                // two entries and the dialog starts at "C:\b". A trailing semicolon, as in
                // "C:\a;", makes the last entry empty, and the default directory is then left
                // unset.
                string[] directories = ( DataContext as V4DBridgePipelineToolViewModel ).PipelineDirectories.Split(';' );

                string dir = "";
                if ( directories.Length > 0 )
                {
                    // Use the last directory as initial directory for the browser
                    dir = directories[directories.Length-1];
                }
                CommonOpenFileDialog dialog = new CommonOpenFileDialog();
                dialog.IsFolderPicker = true;
                if ( dir != String.Empty )
                {
                    dialog.DefaultDirectory = dir;
                }
                // ShowDialog blocks until the user closes the dialog. Only an Ok result adds the
                // chosen folder, so cancelling leaves the list unchanged.
                CommonFileDialogResult result = dialog.ShowDialog();
                if ( result == CommonFileDialogResult.Ok )
                {
                    (DataContext as V4DBridgePipelineToolViewModel).AddPipelineDirectory( dialog.FileName );
                }
            }
            else if ( e.Command == RemovePipelineDirectoryCommand )
            {
                var vm = ( DataContext as V4DBridgePipelineToolViewModel );
                var item = vm.GetSelectedTopLevelTreeItem();
                // Only a PipelineTreeItem carries a Directory. Other top-level items pass
                // CanExecute, but removing them does nothing here.
                var pipelineItem = item as PipelineTreeItem;
                if ( pipelineItem != null )
                {
                    vm.RemovePipelineDirectory( pipelineItem.Directory );
                }
            }
            else if ( e.Command == UpdatePipelinesCommand )
            {
                ( this.DataContext as V4DBridgePipelineToolViewModel ).ReloadPipelines();
            }
            else if ( e.Command == ToggleSamplesCommand )
            {
                // The toggle is read from the sender cast to this control type, so this branch
                // expects the handler to be raised on this control.
                var item = ( sender as V4DBridgePipelineControl ).ToggleSamples;
                // A checked toggle means the samples are currently shown, so it hides them. An
                // unchecked toggle shows them.
                if ( item.IsChecked )
                {
                    ( this.DataContext as V4DBridgePipelineToolViewModel ).HideSamples();
                }
                else
                {
                    ( this.DataContext as V4DBridgePipelineToolViewModel ).ShowSamples();
                }
                // The flip comes after the branch because the branch reads the old value.
                // Afterwards IsChecked again matches whether the samples are visible.
                item.IsChecked = !item.IsChecked;
            }
        }
        #endregion
    }
}
