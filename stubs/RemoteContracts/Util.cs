// Stand-in for the remote analysis application's contract helpers (arivis.browser.remote).
using System;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Xml.Linq;

namespace arivis.browser.remote
{
    public static class Util
    {
        /// <summary>
        /// Describes the given service contract interfaces by reflection: for each interface its
        /// contract name and namespace, and each operation with its return and parameter types.
        /// </summary>
        public static XElement GetIntrospection(Type[] serviceInterfaces)
        {
            var root = new XElement("introspection");
            foreach (var type in serviceInterfaces)
            {
                var sca = type.GetCustomAttributes(typeof(ServiceContractAttribute), false)
                    .OfType<ServiceContractAttribute>().FirstOrDefault();
                var contract = new XElement("contract",
                    new XAttribute("name", sca?.Name ?? type.Name),
                    new XAttribute("namespace", sca?.Namespace ?? "http://tempuri.org/"),
                    new XAttribute("type", type.FullName));

                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    var oca = method.GetCustomAttributes(typeof(OperationContractAttribute), false)
                        .OfType<OperationContractAttribute>().FirstOrDefault();
                    if (oca == null)
                        continue;

                    var operation = new XElement("operation",
                        new XAttribute("name", oca.Name ?? method.Name),
                        new XAttribute("returns", method.ReturnType.FullName));
                    if (oca.IsOneWay)
                        operation.Add(new XAttribute("oneWay", true));
                    foreach (var parameter in method.GetParameters())
                    {
                        operation.Add(new XElement("parameter",
                            new XAttribute("name", parameter.Name),
                            new XAttribute("type", parameter.ParameterType.FullName)));
                    }
                    contract.Add(operation);
                }
                root.Add(contract);
            }
            return root;
        }
    }
}
