// Stand-in for the card web service (CardReaderService.asmx) that the program registers read
// cards with. It speaks the service's SOAP 1.1 on http://127.0.0.1:<port>/CardReaderService.asmx,
// self-hosted with HttpListener:
//   LogIn(userName, password)       true when the pair is in the users file (users.txt beside it).
//   RegisterCard(..., Credentials)  refuses a missing or wrong Credentials header with a
//                                   soap:Client fault, otherwise appends the card to the cards
//                                   file (cards.txt beside it) and answers.
// Any other path answers with an HTML 404 page, and an error of the server itself (for example
// a missing users file) with an HTML 500 page, as a web server does.
// Usage: mono CardServer.exe <port> [usersFile] [cardsFile]
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace FensaRix.Stubs.CardServer
{
    /// <summary>
    /// The card server: answers the service's requests until stopped.
    /// </summary>
    public class CardServer
    {
        public const string ServicePath = "/CardReaderService.asmx";
        private const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string ServiceNamespace = "http://tempuri.org/";

        private readonly HttpListener Listener = new HttpListener();
        private readonly string UsersFile;
        private readonly string CardsFile;

        public CardServer(int port, string usersFile, string cardsFile)
        {
            this.UsersFile = usersFile;
            this.CardsFile = cardsFile;
            this.Listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: CardServer.exe <port> [usersFile] [cardsFile]");
                Environment.Exit(2);
            }

            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string users = args.Length > 1 ? args[1] : Path.Combine(dir, "users.txt");
            string cards = args.Length > 2 ? args[2] : Path.Combine(dir, "cards.txt");
            CardServer server = new CardServer(int.Parse(args[0]), users, cards);
            server.Start();
            Console.WriteLine("Card server on http://127.0.0.1:" + args[0] + ServicePath + ", cards to " + cards);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public void Start()
        {
            this.Listener.Start();
            this.Listener.BeginGetContext(this.OnRequest, null);
        }

        public void Stop()
        {
            this.Listener.Close();
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = this.Listener.EndGetContext(result);
                this.Listener.BeginGetContext(this.OnRequest, null);
            }
            catch (Exception)
            {
                // Stopped.
                return;
            }

            try
            {
                this.Answer(context);
            }
            catch (Exception e)
            {
                // An error of the server itself answers with its HTML error page, as a web
                // application does.
                Console.Error.WriteLine(e);
                try
                {
                    this.Write(context.Response, 500, "text/html; charset=utf-8",
                        "<html><head><title>Server Error</title></head><body><h1>Server Error</h1><p>" + SecurityElement.Escape(e.Message) + "</p></body></html>");
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                context.Response.Close();
            }
        }

        private void Answer(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "POST" || !context.Request.Url.AbsolutePath.Equals(ServicePath, StringComparison.OrdinalIgnoreCase))
            {
                this.Write(context.Response, 404, "text/html; charset=utf-8",
                    "<html><head><title>The resource cannot be found.</title></head><body><h1>Server Error</h1><p>The resource cannot be found: " + SecurityElement.Escape(context.Request.Url.AbsolutePath) + "</p></body></html>");
                return;
            }

            XmlDocument request = new XmlDocument();
            request.Load(context.Request.InputStream);
            XmlNamespaceManager ns = new XmlNamespaceManager(request.NameTable);
            ns.AddNamespace("soap", SoapNamespace);
            ns.AddNamespace("s", ServiceNamespace);

            XmlElement call = (XmlElement)request.SelectSingleNode("/soap:Envelope/soap:Body/*", ns);
            if (call == null)
            {
                this.Fault(context.Response, "soap:Client", "No method in the request.");
                return;
            }

            if (call.LocalName == "LogIn")
            {
                bool ok = this.IsUser(Text(call, "userName"), Text(call, "password"));
                Console.WriteLine("LogIn " + Text(call, "userName") + ": " + ok);
                this.Respond(context.Response, "<LogInResponse xmlns=\"" + ServiceNamespace + "\"><LogInResult>" + (ok ? "true" : "false") + "</LogInResult></LogInResponse>");
            }
            else if (call.LocalName == "RegisterCard")
            {
                XmlElement credentials = (XmlElement)request.SelectSingleNode("/soap:Envelope/soap:Header/s:Credentials", ns);
                string user = credentials == null ? null : Text(credentials, "UserName");
                if (credentials == null || !this.IsUser(user, Text(credentials, "Password")))
                {
                    Console.WriteLine("RegisterCard refused: " + (credentials == null ? "no credentials" : "wrong credentials for " + user));
                    this.Fault(context.Response, "soap:Client", credentials == null ? "Not signed in." : "Wrong user name or password.");
                    return;
                }

                string line = string.Join("\t", new string[] {
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), user, Text(call, "cardType"), Text(call, "cardNumber"),
                    Text(call, "cardId"), Text(call, "givenName"), Text(call, "surname"), Text(call, "applicationVersion") });
                lock (this)
                {
                    File.AppendAllText(this.CardsFile, line + Environment.NewLine);
                }
                Console.WriteLine("RegisterCard: " + line);
                this.Respond(context.Response, "<RegisterCardResponse xmlns=\"" + ServiceNamespace + "\" />");
            }
            else
            {
                this.Fault(context.Response, "soap:Client", "Unknown method " + call.LocalName + ".");
            }
        }

        /// <summary>
        /// True when the users file holds the name with this password.
        /// </summary>
        private bool IsUser(string name, string password)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            foreach (string line in File.ReadAllLines(this.UsersFile))
            {
                if (!line.StartsWith("#") && line == name + ":" + password)
                {
                    return true;
                }
            }

            return false;
        }

        private static string Text(XmlElement parent, string name)
        {
            foreach (XmlNode child in parent.ChildNodes)
            {
                if (child.LocalName == name)
                {
                    return child.InnerText;
                }
            }

            return "";
        }

        private void Respond(HttpListenerResponse response, string body)
        {
            this.Write(response, 200, "text/xml; charset=utf-8", Envelope(body));
        }

        private void Fault(HttpListenerResponse response, string code, string text)
        {
            this.Write(response, 500, "text/xml; charset=utf-8", Envelope("<soap:Fault><faultcode>" + code + "</faultcode><faultstring>" + SecurityElement.Escape(text) + "</faultstring></soap:Fault>"));
        }

        private static string Envelope(string body)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + SoapNamespace + "\"><soap:Body>" + body + "</soap:Body></soap:Envelope>";
        }

        private void Write(HttpListenerResponse response, int status, string contentType, string body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            response.StatusCode = status;
            // Each answer closes its connection, so no idle connection outlives a stopped server.
            response.KeepAlive = false;
            response.ContentType = contentType;
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
