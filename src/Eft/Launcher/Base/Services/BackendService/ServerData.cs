/*
 * Immutable description of one server endpoint: host name or IP address, port and server type,
 * each set once by the constructor.
 */
using Eft.Launcher.Services.BackendService;

namespace Eft.Launcher.Base.Services.BackendService
{
    internal class ServerData : IServerData
    {
        public string HostNameOrIpAddress { get; }
        public int Port { get; }
        public ServerType ServerType { get; }

        /// <summary>
        /// Arguments are stored as given, with no validation.
        /// </summary>
        public ServerData(string hostNameOrIpAddress, int port, ServerType serverType)
        {
            this.HostNameOrIpAddress = hostNameOrIpAddress;
            this.Port = port;
            this.ServerType = serverType;
        }
    }
}
