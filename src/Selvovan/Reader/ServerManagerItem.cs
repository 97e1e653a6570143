namespace FensaRix.Selvovan.Reader
{
    /// <summary>
    /// One card server in the server list: its address, the name shown for it and its type. A
    /// class, so that the list and the selection compare entries by reference.
    /// </summary>
    public class ServerManagerItem
    {
        public ServerManagerItem(string url, string name, SisServerType serverType)
        {
            this.WebServiceUrl = url;
            this.WebServiceName = name;
            this.ServerType = serverType;
        }

        public string WebServiceUrl { get; private set; }

        public string WebServiceName { get; private set; }

        public SisServerType ServerType { get; private set; }
    }
}
