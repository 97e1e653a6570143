using System;
using System.Threading;
using System.Web.Services.Protocols;
using FensaRix.CardReader.CardReading;

namespace FensaRix.Selvovan.Reader
{
    /// <summary>
    /// Registers one read card with the card server on its own thread. It reports only through
    /// the main window: the steps 1 to 3, a login request when no one is signed in or the server
    /// refuses the credentials, and the result. The main window drops the reports of a manager it
    /// has replaced, which is how a cancelled registration stops.
    /// </summary>
    public class CardRegistratorManager
    {
        protected MainForm Form;
        protected ServerData Server;
        protected ICard Card;

        public CardRegistratorManager(MainForm form, ServerData server, ICard card)
        {
            this.Form = form;
            this.Server = server;
            this.Card = card;

            Thread thread = new Thread(new ThreadStart(this.Register));
            thread.IsBackground = true;
            thread.Name = "Card registration";
            thread.Start();
        }

        /// <summary>
        /// Asks for a login until the server takes the credentials or the user gives up. The
        /// server refuses missing or wrong credentials with a client fault; any other fault or
        /// a connection error ends the registration with its message.
        /// </summary>
        private void Register()
        {
            try
            {
                this.Form.OnSetRegistrationStep(this, 1);

                if (string.IsNullOrEmpty(this.Server.Sis2Credentials.UserName) && !this.Form.OnLoginRequest(this, this.Server))
                {
                    this.Form.OnRegisterDone(this, RegisterResult.Failed, StringResources.LoadString("FormMainStatusLoggedOut"));
                    return;
                }

                while (true)
                {
                    this.Form.OnSetRegistrationStep(this, 2);
                    this.Server.Sis2Service.CredentialsValue = this.Server.Sis2Credentials;

                    try
                    {
                        this.Form.OnSetRegistrationStep(this, 3);
                        this.Server.Sis2Service.RegisterCard(this.Card.GetTypeString(), this.Card.GetCardNumber(), this.Card.GetMifareId(), this.Card.GetGivenName(), this.Card.GetSurName(), Version.WebServiceSis2Version);
                        this.Form.OnRegisterDone(this, RegisterResult.Ok, "");
                        return;
                    }
                    catch (SoapException e) when (e.Code == SoapException.ClientFaultCode)
                    {
                        // Credentials refused: a new login tries again.
                        if (!this.Form.OnLoginRequest(this, this.Server))
                        {
                            this.Form.OnRegisterDone(this, RegisterResult.Failed, e.Message);
                            return;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A report to a main window that has closed meanwhile throws as well; it must not
                // end the program from this thread.
                try
                {
                    this.Form.OnRegisterDone(this, RegisterResult.Failed, e.Message);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
