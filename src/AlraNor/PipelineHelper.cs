/*
 * Loads analysis pipeline definitions, either from XML samples embedded in the assembly or from
 * .xml files on disk, and wraps them in Pipeline objects grouped into PipelineGroup trees.
 * GetPipelinesFromDirectory walks a folder recursively, turning each folder into a group and each
 * accepted file into a pipeline through GetPipelineFromFile. GetAllSamples builds one fixed group
 * from the embedded samples through GetSample. Load failures are logged and turned into an empty
 * string or null rather than thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Xml.Linq;
using arivis.browser.remote.interop;
using Zenlelio.Micro.Controls;
using Zenlelio.Micro.Diagnostics;

namespace Zenlelio.Micro.AlraNor
{
    public static class PipelineHelper
    {
        private static readonly ILog2 Logger = Log4NetWrapper.GetLogger(typeof(PipelineHelper));

        /// <summary>
        /// Resource file names of the embedded samples; GetSample appends one of them to the
        /// resource namespace prefix.
        /// </summary>
        public static class SampleFile
        {
            public const string CellsOrParticlesCompartmentalization = "Cells or Particles Compartmentalization.xml";
            public const string DetectBigStructuresAuto = "Detect Big Structures Auto.xml";
            public const string DetectBigStructuresManual = "Detect Big Structures Manual.xml";
            public const string DetectCellsOrParticles = "Detect Cells or Particles.xml";
            public const string DetectMembraneWithEnhancement = "Detect Membrane with Enhancement.xml";
            public const string DetectMembraneWithoutEnhancement = "Detect Membrane without Enhancement.xml";
            public const string TrackCellsOrParticlesWithLineage = "Track Cells or Particles with Lineage.xml";
            public const string TrackCellsOrParticles = "Track Cells or Particles.xml";
        }

        /// <summary>
        /// Returns the whole resource text, or string.Empty on failure. A name with no matching
        /// resource gives a null stream, the StreamReader constructor then throws, and the catch
        /// logs it.
        /// </summary>
        public static string GetSample(string xmlFileName)
        {
            var result = string.Empty;

            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                using (var stream = assembly.GetManifestResourceStream("Zenlelio.Micro.ArivisViewer.Resources.PipelineSamples." + xmlFileName))
                {
                    using (var reader = new StreamReader(stream))
                    {
                        result = reader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Could not load pipeline sample {0}. {1}", xmlFileName, ex);
            }
            return result;
        }

        public static PipelineGroup GetAllSamples()
        {
            // All eight samples are read eagerly, so a missing resource gives a pipeline with
            // empty XML instead of leaving it out.
            var result = new PipelineGroup("Sample Pipelines");

            result.Pipelines = new[]
            {
                new Pipeline("Cells or Particles Compartmentalization", GetSample(SampleFile.CellsOrParticlesCompartmentalization)),
                new Pipeline("Detect Big Structures Auto", GetSample(SampleFile.DetectBigStructuresAuto)),
                new Pipeline("Detect Big Structures Manual", GetSample(SampleFile.DetectBigStructuresManual)),
                new Pipeline("Detect Cells or Particles", GetSample(SampleFile.DetectCellsOrParticles)),
                new Pipeline("Detect Membrane with Enhancement", GetSample(SampleFile.DetectMembraneWithEnhancement)),
                new Pipeline("Detect Membrane without Enhancement", GetSample(SampleFile.DetectMembraneWithoutEnhancement)),
                new Pipeline("Track Cells or Particles with Lineage", GetSample(SampleFile.TrackCellsOrParticlesWithLineage)),
                new Pipeline("Track Cells or Particles", GetSample(SampleFile.TrackCellsOrParticles))
            };

            return result;
        }


        /// <summary>
        /// Returns null for anything that is not accepted as a pipeline, including files that
        /// cannot be read or parsed, so directory scans can filter them out.
        /// </summary>
        public static Pipeline GetPipelineFromFile(string path)
        {
            try
            {
                var name = Path.GetFileNameWithoutExtension(path);
                var info = new FileInfo(path);
                // Files over 1048576 bytes (1 MiB) are not parsed. Only their first ten lines are
                // joined and searched for the reference marker, and a match gives a pipeline that
                // carries the path with empty XML; a 2 MiB file without the marker in those lines
                // is skipped.
                if (info.Length > 1048576)
                {
                    var firstLines = string.Join(string.Empty, File.ReadLines(path).Take(10).ToArray());
                    var isReference = firstLines.Contains("arivis.analysis.selection");
                    if (!isReference)
                        return null;
                    return new Pipeline(name, string.Empty, path);
                }
                else
                {
                    var xml = File.ReadAllText(path);
                    if (xml == string.Empty)
                        return null;
                    // XElement.Parse throws on malformed XML, which the catch turns into null;
                    // well-formed XML with another root element name is rejected just after.
                    var root = XElement.Parse(xml);
                    if (root.Name != "pipeline")
                        return null;
                    return new Pipeline(name, xml);
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Could not load pipeline {0}. {1}", path, ex);
            }
            return null;
        }

        /// <summary>
        /// A null name marks the top-level call, which derives the group label from the path;
        /// recursive calls pass each subfolder's own name instead. Depth is not limited here.
        /// </summary>
        public static PipelineGroup GetPipelinesFromDirectory(string path, string name = null)
        {
            try
            {
                PipelineGroup pg;
                if (name == null)
                {
                    var directoryInfo = new DirectoryInfo(path);
                    var drive = Path.GetPathRoot(path);
                    // For a path such as C:\ the root equals the path, so the user is warned and
                    // no group is returned.
                    if (drive == path)
                    {
                        string title = "Loading Canceled";
                        string caption = Localizer.Instance.GetString("Vision4DRemoting_CantLoadPipelineFolderCaption", title);
                        string text = "Please select a subfolder of drive {0}.";
                        string message = string.Format(Localizer.Instance.GetString("Vision4DRemoting_CantLoadPipelineFolderMessage", text), drive);
                        ExtendedMessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    string pipelineName;
                    // A folder directly under the root keeps its full path as its label, e.g.
                    // C:\Pipelines; a deeper one such as C:\a\b\Pipelines is shortened to C:\ ...
                    // \Pipelines.
                    if (drive + directoryInfo.Name == directoryInfo.FullName)
                    {
                        pipelineName = drive + directoryInfo.Name;
                    }
                    else
                    {
                        pipelineName = drive + " ... \\" + directoryInfo.Name;
                    }
                    pg = new PipelineGroup(pipelineName);
                }
                else
                {
                    pg = new PipelineGroup(name);
                }

                var files = Directory.GetFiles(path, "*.xml");
                pg.Pipelines = files.Select(f => GetPipelineFromFile(f))
                    .Where(p => p != null)
                    .ToArray();
                // Each subfolder becomes a child group, even when it holds no .xml files.
                var subFolders = Directory.GetDirectories(path, "*", SearchOption.TopDirectoryOnly);
                pg.PipelineGroups = subFolders
                    .Select(g => GetPipelinesFromDirectory(g, new DirectoryInfo(g).Name))
                    .ToArray();
                return pg;
            }
            catch (Exception ex)
            {
                // Any exception, such as a folder that cannot be listed, discards the whole group
                // for this path and returns null.
                Logger.ErrorFormat("Could not load pipelines from Directory {0}. {1}", path, ex);
            }
            return null;
        }

    }
}
