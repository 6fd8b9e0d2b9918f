/*
 * Hosts this object as a WCF service on a named pipe and turns the remote side's calls into static
 * .NET events. The constructor only builds the host, and `Start` opens it. `DocumentOpened`,
 * `DocumentClosed`, `Vision4DOnline` and `Vision4DOffline` each re-raise a matching event with
 * this instance as sender. The version queries return the application's version and a fixed API
 * version string. Errors from opening and closing the host are logged rather than thrown, so
 * callers learn of a failed start only from the log.
 */
using System;
using System.ServiceModel;
using arivis.browser.remote;
using arivis.browser.remote.interop;

namespace Zenlelio.Micro.AlraNor.Interop
{
    /// <summary>
    /// `ServiceHost` is given an existing object, and WCF accepts that only with
    /// `InstanceContextMode.Single`. `ConcurrencyMode.Multiple` lets incoming calls run at the same
    /// time on that one instance, so event subscribers can be invoked concurrently.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    internal class NotifiableClient : INotifiableClient
    {
        private readonly ServiceHost serviceHost;
        private static readonly Diagnostics.ILog2 Logger = Diagnostics.Log4NetWrapper.GetLogger(typeof(NotifiableClient));

        public NotifiableClient()
        {
            // Building the host reads the pipe address from configuration. A malformed address
            // makes `Uri` throw here, and that exception escapes the constructor.
            serviceHost = CreateLocalServiceHost(this, typeof(INotifiableClient));
        }

        /// <summary>
        /// The events are static, so subscribers need no reference to the instance that receives
        /// the call.
        /// </summary>
        public static event EventHandler<DocumentEventArgs> DocumentOpened;
        public static event EventHandler<DocumentEventArgs> DocumentClosed;
        public static event EventHandler Vision4DOnline;
        public static event EventHandler Vision4DOffline;

        public void Start()
        {
            // Opening a host that is already open would throw, so a repeated `Start` returns
            // early. A closed or faulted host is not skipped: its `Open` fails and the error is
            // logged.
            if (serviceHost.State == CommunicationState.Opened)
            {
                return;
            }

            try
            {
                serviceHost.Open();
            }
            catch (Exception e)
            {
                // The exception is swallowed, so a failed start leaves the host unopened and the
                // caller carries on.
                Logger.ErrorFormat("Could not start ServiceHost: {0}", e);
            }
        }

        public void Stop()
        {
            try
            {
                // A host that fails to close is aborted; the error is logged and swallowed, so Stop never throws.
                serviceHost.Close();
            }
            catch (Exception e)
            {
                serviceHost.Abort();
                Logger.ErrorFormat("Could not stop ServiceHost: {0}", e);
            }
        }

        void INotifiableClient.DocumentOpened(DocumentContext documentContext)
        {
            // With no subscribers the null-conditional call does nothing, and the notification is
            // simply dropped.
            DocumentOpened?.Invoke(this, new DocumentEventArgs(documentContext));
        }

        void INotifiableClient.DocumentClosed(DocumentContext documentContext)
        {
            DocumentClosed?.Invoke(this, new DocumentEventArgs(documentContext));
        }

        string IBasicRemoteService.GetIntrospection()
        {
            // The introspection text covers both the notification contract and the basic remote
            // contract this class implements.
            return Util.GetIntrospection(new Type[] { typeof(INotifiableClient), typeof(IBasicRemoteService) }).ToString();
        }

        void INotifiableClient.Vision4DOnline()
        {
            Vision4DOnline?.Invoke(this, EventArgs.Empty);
        }

        void INotifiableClient.Vision4DOffline()
        {
            Vision4DOffline?.Invoke(this, EventArgs.Empty);
        }

        string INotifiableClient.GetAppVersion()
        {
            // The application version is read at call time, while the API version below is a fixed
            // literal.
            return ApplicationInfo.Instance.Version;
        }

        string INotifiableClient.GetAPIVersion()
        {
            return "1.1.0.0";
        }

        /// <summary>
        /// The configured address serves as both the base address and the endpoint address. With
        /// `NetNamedPipeBinding` it must use the net.pipe scheme, or adding the endpoint fails.
        /// </summary>
        private ServiceHost CreateLocalServiceHost(object serviceInstance, Type serviceInterface)
        {
            var address = RemoteV4D.Instance.HelperService.ConfigProvider.GetZenAddress();
            var baseAddress = new Uri(address);
            var host = new ServiceHost(serviceInstance, baseAddress);
            host.AddServiceEndpoint(serviceInterface, new NetNamedPipeBinding(), baseAddress);
            return host;
        }
    }
}
