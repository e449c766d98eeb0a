using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Opens a client channel of contract T to the application server: valueA is the server's
    /// host name, valueB its TCP port. Each construction makes a new channel.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string valueA, string valueB)
        {
            // The contract requires a session, which net.tcp carries.
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            EndpointAddress address = new EndpointAddress("net.tcp://" + valueA + ":" + valueB + "/" + typeof(T).Name);
            Channel = new ChannelFactory<T>(binding, address).CreateChannel();
        }
    }
}
