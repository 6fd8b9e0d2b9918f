// The host's part of starting the plug-in: it registers the host services the plug-in reads,
// loads the plug-in assembly, lets each plug-in catalog in it register its types with the host's
// plug-in provider, prints what was registered, and runs the plug-in's GPU check.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Zenlelio.Micro;
using Zenlelio.Micro.Application;
using Zenlelio.Micro.Interfaces;
using Zenlelio.Micro.Reflection;

namespace ExampleHost
{
    internal static class Program
    {
        private static void Main()
        {
            var services = ApplicationServiceProvider.Instance;
            var documents = new DocumentService();
            var plugInProvider = new PlugInProvider();
            services.RegisterService<IOptionsService>(new OptionsService());
            services.RegisterService<IDocumentService>(documents);
            services.RegisterService<IDocumentContainerService>(documents);
            services.RegisterService<IPlugInProvider>(plugInProvider);

            var assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Zenlelio.Micro.ArivisViewer.dll"));
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types built on a UI library this runtime lacks do not load; the catalogs do.
                types = e.Types.Where(t => t != null).ToArray();
            }

            foreach (var type in types.Where(t => t.GetInterfaces().Contains(typeof(IPlugInCatalog))))
            {
                var catalog = (IPlugInCatalog)Activator.CreateInstance(type);
                catalog.RegisterPlugIns(plugInProvider);
                Console.WriteLine("Catalog " + catalog.Id);
            }

            Console.WriteLine("Registered plug-ins:");
            foreach (var entry in plugInProvider.GetPlugInTypes(typeof(PlugInAttribute)))
            {
                var attribute = (PlugInAttribute)entry.Attribute;
                var key = attribute.Key == null ? string.Empty : " under \"" + attribute.Key + "\"";
                Console.WriteLine("  " + entry.Type.FullName + " as " + attribute.PlugInType.Name + key);
            }

            // The 3D view's start, found by its plug-in attribute as the GPU check is; the host's 3D
            // viewer creates it on its window, which needs WPF (see README).
            foreach (var type in types.Where(t => t.GetCustomAttributes<PlugInAttribute>(false).Any(a => a.PlugInType == typeof(I3DxlView))))
            {
                Console.WriteLine("3D view " + type.FullName + " (created by the 3D viewer on its window)");
            }

            // The GPU check: every type the plug-in marks as an I3Dxl plug-in is run.
            foreach (var type in types.Where(t => t.GetCustomAttributes<PlugInAttribute>(false).Any(a => a.PlugInType == typeof(I3Dxl))))
            {
                var check = (I3Dxl)Activator.CreateInstance(type);
                var result = check.DoGfxHwPerformanceTest();
                Console.WriteLine("GPU check " + type.FullName + ": " + (result == null ? "no result" : string.Join(", ", result.Select(r => r.Key + " = " + r.Value))));
                var performanceClass = check.PerformanceClassFromPerformanceTestResult(result);
                Console.WriteLine("  performance class " + performanceClass + ", minimum precision " + check.PerformanceClassToMinPrecision(performanceClass));
            }
        }
    }
}
