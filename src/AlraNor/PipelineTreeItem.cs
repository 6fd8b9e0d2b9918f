/*
 * Function tree node that adds to the base item the pipeline it stands for and the configured root
 * folder it was loaded from; group nodes leave Pipeline unset, and the constructors only forward
 * to the base.
 */
using arivis.browser.remote.interop;
using Zenlelio.Micro.Processing.ViewModels;

namespace Zenlelio.Micro.AlraNor
{
    public class PipelineTreeItem : FunctionTreeItem
    {
        public PipelineTreeItem(string name)
            : base(name)
        {
        }

        public PipelineTreeItem(string name, string dataContext, string source, string visibilityBinding, string iconSource, string helpId)
            : base(name, dataContext, source, visibilityBinding, iconSource, helpId)
        {
        }

        public PipelineTreeItem(object value, string name, bool isAvailable, string visibilityBinding, string iconSource, string helpId)
            : base(value, name, isAvailable, visibilityBinding, iconSource, helpId)
        {
        }

        public Pipeline Pipeline { get; set; }

        public string Directory { get; set; }
    }
}
