/*
 * Builds a typed WCF client channel of contract T from two strings: a binding name and an endpoint
 * address. Only netTcpBinding and wsHttpBinding are accepted, both without security and with the
 * message size and reader quotas at their maximum. Any other name throws ArgumentException naming
 * it, before any channel exists.
 */
using System;
using System.ServiceModel;
using System.Xml;

namespace KactusDiscovery
{
    /// <summary>
    /// CANAL WCF HACIA EL SERVIDOR DE APLICACIONES KACTUS
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        /// <param name="binding">netTcpBinding / wsHttpBinding</param>
        /// <param name="address">Direccion del servicio</param>
        public ServiceWrapper(string binding, string address)
        {
            System.ServiceModel.Channels.Binding _binding;
            switch (binding)
            {
                case "netTcpBinding":
                    var tcp = new NetTcpBinding(SecurityMode.None);
                    // Raising these limits lets large replies, such as whole tables, arrive
                    // without the binding's default quota errors.
                    tcp.MaxReceivedMessageSize = int.MaxValue;
                    tcp.ReaderQuotas = XmlDictionaryReaderQuotas.Max;
                    _binding = tcp;
                    break;
                case "wsHttpBinding":
                    // The second argument turns on reliable sessions for the HTTP binding.
                    var http = new WSHttpBinding(SecurityMode.None, true);
                    http.MaxReceivedMessageSize = int.MaxValue;
                    http.ReaderQuotas = XmlDictionaryReaderQuotas.Max;
                    _binding = http;
                    break;
                default:
                    throw new ArgumentException("Binding no soportado: " + binding, "binding");
            }
            // The factory is not kept; only the channel it creates here is stored for the owner to
            // use.
            Channel = new ChannelFactory<T>(_binding, new EndpointAddress(address)).CreateChannel();
        }
    }
}
