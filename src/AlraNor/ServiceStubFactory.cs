using System;
using System.Linq;
using System.ServiceModel;
using System.Xml;
using Zenlelio.Micro.Diagnostics;

namespace Zenlelio.Micro.AlraNor
{
    /// <summary>
    ///     Provides functions for getting the service stub created.
    /// </summary>
    public static class ServiceStubFactory
    {
        #region Static members

        private static readonly ILog2 Logger = Log4NetWrapper.GetLogger(typeof(ServiceStubFactory));

        #endregion

        /// <summary>
        ///     Returns the absolute endpoint uri.
        /// </summary>
        public static string V4DBaseAddress
        {
            get
            {
                // if no address is configured 'net.pipe://localhost/arivis.browser.remote/' will be used.
                var defaultAddress = @"net.pipe://localhost/arivis.browser.remote/";
                // The options are read on every access, so a changed address applies to the next
                // channel created.
                var options = ApplicationServiceProvider.Instance.GetService<Interfaces.IOptionsService>();
                var address =
                    options.GetValue(Interfaces.OptionCategory.Plugin, "V4D_RemoteAddress", defaultAddress);

                return address;
            }
        }

        /// <summary>
        ///     Returns a generic type of the service interface, that calls the remote methods over WCF.
        /// </summary>
        /// <remarks>ServiceModel.Metadata need to be added, so all Classes are called</remarks>
        /// <typeparam name="IService">The service needed</typeparam>
        /// <returns>The service interface to call the remote methods</returns>
        public static IService CreateServiceStub<IService>(ChannelFactory<IService> factory)
            where IService : class
        {
            var qname = GetXMLQualifiedName(typeof(IService));
            // The endpoint is the base address plus the contract name; with a base ending in "/"
            // and a contract named IRemoteApp, the result is
            // ".../arivis.browser.remote/IRemoteApp". The base needs its trailing slash.
            var ea = new EndpointAddress(V4DBaseAddress + qname.Name);
            return factory.CreateChannel(ea);
        }

        public static ChannelFactory<IService> CreateServiceStubFactory<IService>()
            where IService : class
        {
            // Named-pipe binding only works with local endpoints, which matches the net.pipe base
            // address.
            return new ChannelFactory<IService>(new NetNamedPipeBinding());
        }

        public static void DisposeFactory<IService>(ChannelFactory<IService> factory)
        {
            try
            {
                factory.Close();
            }
            catch (Exception e)
            {
                // A factory that fails to close is aborted so its resources are still released;
                // the error is logged, not rethrown.
                factory.Abort();
                Logger.ErrorFormat($"Could not close ChannelFactory for type {typeof(IService)}: {{0}}", e.Message);
            }
        }
        public static XmlQualifiedName GetXMLQualifiedName(Type serviceInterface)
        {
            var attributeType = typeof(ServiceContractAttribute);
            if (serviceInterface.GetCustomAttributes(attributeType, true).FirstOrDefault() is
                    ServiceContractAttribute sca)
            {
                // These defaults follow the WCF rules for a contract name and namespace when the
                // attribute leaves them out.
                var ns = sca.Namespace ?? "http://tempuri.org/";
                var name = sca.Name ?? serviceInterface.Name;
                return new XmlQualifiedName(name, ns);
            }

            // A type without ServiceContractAttribute gives an empty name, so its endpoint is just
            // the base address.
            return new XmlQualifiedName();
        }
    }
}
