/*
 * Fills a function tree with pipelines: first a node for the embedded sample pipelines, then one
 * node per folder listed in the application options. Each folder is scanned through
 * PipelineHelper, and the resulting group tree is mirrored into PipelineTreeItem nodes, with
 * groups holding sub-groups and pipeline leaves.
 */
using System.Collections.Concurrent;
using arivis.browser.remote.interop;
using Zenlelio.Micro.Interfaces;
using Zenlelio.Micro.Reflection;
using Zenlelio.Micro.Processing.ViewModels;
using System.IO;

namespace Zenlelio.Micro.AlraNor
{
    [PlugIn(typeof(FunctionTreePlugInBase), PipelineViewModel.FunctionTreePlugInKey)]
    public class PipelineViewModelPlugin : FunctionTreePlugInBase
    {
        private const int MaxDirectoryDepth = 10;
        /// <summary>
        /// Stored as one option string of folder paths separated by semicolons; an unset option
        /// reads as string.Empty.
        /// </summary>
        public string PipelineDirectories
        {
            get
            {
                var options = ApplicationServiceProvider.Instance.GetService<IOptionsService>();
                return options.GetValue("V4D_PipelineDirectories", string.Empty);
            }
            private set
            {
                var options = ApplicationServiceProvider.Instance.GetService<IOptionsService>();
                options.SetValue("V4D_PipelineDirectories", value);
            }
        }

        protected override void AddFunctionsToTargetTree()
        {
            var item = CreateFunctionTreeItem(PipelineHelper.GetAllSamples(), string.Empty, 0);
            TargetTree.Add(item);

            if (PipelineDirectories != string.Empty)
            {
                // Empty entries are skipped, so "C:\a;;C:\b;" adds two folders.
                var directories = PipelineDirectories.Split(';');
                foreach (var directory in directories)
                {
                    if (directory != string.Empty)
                    {
                        AddPipelineDirectoryToItemRoot(directory);
                    }
                }
            }
        }

        private bool AddPipelineDirectoryToItemRoot(string directory)
        {
            bool wasSuccess = false;

            // Folders the helper rejects, such as a drive root or one that cannot be read, add no
            // node.
            var pipelineGroup = PipelineHelper.GetPipelinesFromDirectory(directory, null);
            if (pipelineGroup != null)
            {
                var functionTreeItem = CreateFunctionTreeItem(pipelineGroup, directory, 0);
                TargetTree.Add(functionTreeItem);
                wasSuccess = true;
            }

            return wasSuccess;
        }

        /// <summary>
        /// Every node of one tree gets the configured root folder as Directory and as the prefix of
        /// its key, so nested groups are not keyed by their own path. Sub-groups are added while
        /// depth is below MaxDirectoryDepth, so levels 0 through 10 appear and deeper folders are
        /// dropped.
        /// </summary>
        private static FunctionTreeItem CreateFunctionTreeItem(PipelineGroup pg, string directory, int depth)
        {
            var groupFullName = directory != string.Empty ? directory + Path.DirectorySeparatorChar : "";

            var result = new PipelineTreeItem(groupFullName + pg.Name)
            {
                Name = pg.Name,
                Directory = directory
            };

            if (depth < MaxDirectoryDepth)
            {
                foreach (var g in pg.PipelineGroups)
                    result.Add(CreateFunctionTreeItem(g, directory, depth + 1));
            }

            foreach (var p in pg.Pipelines)
            {
                var pipelineItem = new PipelineTreeItem(
                    value: "Zenlelio.Micro.ArivisViewer;Zenlelio.Micro.AlraNor.PipelineFunction",
                    name: groupFullName + p.Name,
                    isAvailable: true,
                    visibilityBinding: null,
                    iconSource: null,
                    helpId: null
                )
                {
                    Name = p.Name,
                    Pipeline = p,
                    IsAvailable = true
                };
                result.Add(pipelineItem);
            }

            // A group is enabled only when it directly holds a pipeline; one that holds only
            // sub-groups is disabled, even if those sub-groups have pipelines.
            result.IsAvailable = pg.Pipelines.Length > 0;
            result.IsEnabled = pg.Pipelines.Length > 0;
            return result;
        }

    }
}
