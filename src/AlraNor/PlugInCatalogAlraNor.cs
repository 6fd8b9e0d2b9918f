using Zenlelio.Micro.Reflection;

namespace Zenlelio.Micro.AlraNor
{
    /// <summary>
    /// Implements the PlugIn catalog to be used within Zen for the AlraNor
    /// </summary>
    class PlugInCatalogAlraNor : IPlugInCatalog
    {
        /// <summary>
        /// Name of the plugin
        /// </summary>
        public string Id => "Zenlelio.Micro.AlraNor";

        /// <summary>
        /// Implements the plugin registration
        /// </summary>
        /// <param name="pluginProvider">The plugin provider</param>
        public void RegisterPlugIns(IPlugInProvider pluginProvider)
        {
            // Both types have to be registered here for the host to discover them as plugins.
            pluginProvider.RegisterPlugInType(typeof(V4DBridgePipelineToolViewModel));
            pluginProvider.RegisterPlugInType(typeof(PipelineViewModelPlugin));
        }
    }
}
