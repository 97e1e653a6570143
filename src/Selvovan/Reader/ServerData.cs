using FensaRix.Selvovan.Reader.SisCardReaderService;

namespace FensaRix.Selvovan.Reader
{
    /// <summary>
    /// The card service proxy and the credentials to use with it. The credentials object is the
    /// main window's own, so a login in the dialog is seen by the registration and by log off.
    /// </summary>
    public class ServerData
    {
        public ServerData(CardReaderService service, Credentials credentials, SisServerType serverType)
        {
            this.Sis2Service = service;
            this.Sis2Credentials = credentials;
            this.ServerType = serverType;
        }

        public CardReaderService Sis2Service { get; private set; }

        public Credentials Sis2Credentials { get; private set; }

        public SisServerType ServerType { get; private set; }
    }
}
