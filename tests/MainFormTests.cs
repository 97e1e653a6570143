/*
 * Drives MainForm without showing it, reaching its private fields and handlers through reflection
 * (Field and Call), to test card registration against an in-process CardServer, the status log
 * copy, the language dialog, the About gesture and the start-at-login menu. The constructor writes
 * a users file, makes sure a language is stored, builds the form and stops its auto-search timer;
 * Dispose frees the tray icon before the form and deletes the temporary files. Register puts a
 * card on the form, calls RegisterCard and pumps messages while a timer closes and records every
 * other open form, until the form's registration manager is cleared or 30 seconds pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;
using FensaRix.CardReader.CardReading.CardType.UnknownCard;
using FensaRix.Selvovan.Reader.SisCardReaderService;
using FensaRix.Stubs.CardServer;
using FensaRix.Utilities;
using Microsoft.Win32;
using Xunit;

namespace FensaRix.Selvovan.Reader.Tests
{
    /// <summary>
    /// The main window's jobs, run headless through its own handlers: card registration against
    /// the card server stand-in (port 8086, tests/app.config's WebService0), the language
    /// choice, the About gesture and start at login. Dialogs that open meanwhile are closed and
    /// noted.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        private const int Port = 8086;
        /// <summary>
        /// New temporary files for each test, since xUnit builds the class per test; the server
        /// checks logins against one and writes registered cards to the other.
        /// </summary>
        private readonly string UsersFile = Path.GetTempFileName();
        private readonly string CardsFile = Path.GetTempFileName();
        private readonly MainForm Form;
        private readonly List<Type> Dialogs = new List<Type>();

        public MainFormTests()
        {
            TestConfiguration.Keep();
            // One user, name:password; SignIn uses these credentials or a wrong password.
            File.WriteAllText(this.UsersFile, "admin:secret\n");

            // A stored language keeps the first-start language dialog away.
            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\FensaRix\SIR");
            if (key.GetValue("Language") == null)
            {
                key.SetValue("Language", "English");
            }

            this.Form = new MainForm(false);
            // With the timer off, no reader search starts while a test runs.
            Field<System.Windows.Forms.Timer>("TimerAutoSearch").Enabled = false;
        }

        public void Dispose()
        {
            // The tray icon goes first, with its balloon, while this thread runs their messages;
            // left to its finalizer, it would wait for this thread for ever.
            Field<NotifyIcon>("MainNotifyIcon").Dispose();
            this.Form.Dispose();
            File.Delete(this.UsersFile);
            File.Delete(this.CardsFile);
        }

        [Fact]
        public void TheTrayIconIsSetAtStart()
        {
            Assert.NotNull(Field<NotifyIcon>("MainNotifyIcon").Icon);
        }

        [Fact]
        public void ASignedInUsersCardIsRegisteredWithTheServer()
        {
            this.SignIn("admin", "secret");

            string status = this.RegisterWithServerRunning();

            Assert.Equal(StringResources.LoadString("RegisterCardDone"), status);
            Assert.DoesNotContain(typeof(WebLogin), this.Dialogs);
            // The cards file holds one tab-separated record: fields 1 to 4 are the user, the card
            // type name and the UID in decimal twice (0x4D3C2B5A, set by Register, is 1295788890);
            // the last field is the web service version.
            string[] record = File.ReadAllText(this.CardsFile).TrimEnd().Split('\t');
            Assert.Equal(new[] { "admin", "Unknown", "1295788890", "1295788890" }, record.Skip(1).Take(4));
            Assert.Equal(Version.WebServiceSis2Version, record.Last());
        }

        [Fact]
        public void RefusedCredentialsAskForALoginAndFailWhenItIsCancelled()
        {
            // The server refuses the wrong password, the form opens WebLogin, the closer timer
            // closes it, and that cancel fails the registration with nothing written.
            this.SignIn("admin", "wrong");

            string status = this.RegisterWithServerRunning();

            Assert.Contains(typeof(WebLogin), this.Dialogs);
            // Only the text before the first line break or format placeholder is compared, so the
            // formatted remainder of the message doesn't matter.
            Assert.StartsWith(StringResources.LoadString("RegisterCardFailed").Split('\r', '\n', '{')[0], status);
            Assert.Equal("", File.ReadAllText(this.CardsFile));
        }

        [Fact]
        public void WithTheServerDownTheRegistrationFails()
        {
            this.SignIn("admin", "secret");

            // No server is started, so the call fails without a login prompt, and the manager
            // field is cleared afterwards all the same.
            string status = this.Register();

            Assert.DoesNotContain(typeof(WebLogin), this.Dialogs);
            Assert.StartsWith(StringResources.LoadString("RegisterCardFailed").Split('\r', '\n', '{')[0], status);
            Assert.Null(Field<object>("CurrentRegistrationManager"));
        }

        /// <summary>
        /// Cancel is clicked while a registration callback holds the registration lock and waits
        /// for the window in Invoke: the registration stops, and neither side waits for ever.
        /// </summary>
        [Fact]
        public void CancellingWhileACallbackWaitsForTheWindowStopsTheRegistration()
        {
            // GetUninitializedObject builds the manager without running its constructor; it is put
            // in the form's field and passed to the callback, whose thread then has 500 ms to
            // reach its Invoke while this thread sleeps and pumps nothing.
            CardRegistratorManager manager = (CardRegistratorManager)FormatterServices.GetUninitializedObject(typeof(CardRegistratorManager));
            typeof(MainForm).GetField("CurrentRegistrationManager", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this.Form, manager);
            Thread callback = new Thread(() => this.Form.OnSetRegistrationStep(manager, 1)) { IsBackground = true };
            callback.Start();
            Thread.Sleep(500);

            // A window thread that waits for the lock is interrupted, failing the test.
            Thread window = Thread.CurrentThread;
            // After 5 seconds the timer interrupts this thread, so a wait on the lock throws
            // ThreadInterruptedException instead of hanging; DoEvents lets the callback's pending
            // Invoke run, for at most 3 seconds, until its thread ends.
            using (new System.Threading.Timer(state => window.Interrupt(), null, 5000, Timeout.Infinite))
            {
                Call(this.Form, "ButtonCancelRegistration_Click", null, EventArgs.Empty);
                for (DateTime end = DateTime.Now.AddSeconds(3); callback.IsAlive && DateTime.Now < end; Thread.Sleep(10))
                {
                    Application.DoEvents();
                }
            }

            Assert.False(callback.IsAlive);
            Assert.Null(Field<object>("CurrentRegistrationManager"));
        }

        [Fact]
        public void CopyingAnEmptyStatusLogLeavesTheWindowRunning()
        {
            // An empty item list; the test passes if the copy handler throws nothing.
            using (StatusLog log = new StatusLog(new StatusLogItem[0]))
            {
                Call(log, "ButtonCopy_Click", null, EventArgs.Empty);
            }
        }

        [Fact]
        public void TheChosenLanguageIsStored()
        {
            // The stored language is read first and set back at the end, since OK writes the
            // chosen one to the registry.
            object stored = RegistryHelper.GetValue("Language");
            Language dialog = new Language(this.Form, "Svenska", false);
            // The list is private, so the choice is made through reflection before OK is clicked.
            ListBox list = (ListBox)typeof(Language).GetField("ListBoxLanguages", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog);
            list.SelectedItem = "Norsk";
            Call(dialog, "ButtonOK_Click", null, EventArgs.Empty);

            Assert.Equal("Norsk", Registry.CurrentUser.OpenSubKey(@"Software\FensaRix\SIR").GetValue("Language"));
            this.Form.SetLanguage((string)stored);
        }

        [Fact]
        public void TheAboutGestureShowsTheAdminMenus()
        {
            // The admin menus start hidden; double-clicking the About logo makes both checked here
            // available.
            Assert.False(Field<ToolStripMenuItem>("MenuReaderDeleteKeys").Available);

            Call(new About(this.Form), "PictureBoxLogo_DoubleClick", null, EventArgs.Empty);

            Assert.True(Field<ToolStripMenuItem>("MenuReaderDeleteKeys").Available);
            Assert.True(Field<ToolStripMenuItem>("MenuSettingsSelectServer").Available);
        }

        [Fact]
        public void StartAtLoginWritesAndRemovesTheRunEntry()
        {
            // The Run key is opened for each look, as the window opens and closes it for each write.
            Func<object> runEntry = () =>
            {
                // CreateSubKey opens the Run key, creating it if missing, and using closes it
                // after each read.
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    return run.GetValue("FensaRixSir");
                }
            };
            // Either starting state works: the first click flips it, writing the starter path with
            // /hidden /delay=30 or removing the entry while AutoStart stores 1 or 0, and the
            // second click puts the Run entry back as it was.
            bool wasOn = Field<ToolStripMenuItem>("MenuSettingsStartAtLogin").Checked;

            Call(this.Form, "MenuSettingsStartAtLogin_Click", null, EventArgs.Empty);
            Assert.Equal(wasOn ? null : Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "SirStarter.exe") + " /hidden /delay=30", runEntry());
            Assert.Equal(wasOn ? "0" : "1", RegistryHelper.GetValue("AutoStart"));

            Call(this.Form, "MenuSettingsStartAtLogin_Click", null, EventArgs.Empty);
            Assert.Equal(!wasOn, runEntry() == null);
        }

        private void SignIn(string name, string password)
        {
            // The credentials object is a private field; its name and password are changed in
            // place.
            Credentials credentials = Field<Credentials>("Sis2Credentials");
            credentials.UserName = name;
            credentials.Password = password;
        }

        private string RegisterWithServerRunning()
        {
            // The server runs only for this registration and is stopped even if Register throws.
            CardServer server = new CardServer(Port, this.UsersFile, this.CardsFile);
            server.Start();
            try
            {
                return this.Register();
            }
            finally
            {
                server.Stop();
            }
        }

        /// <summary>
        /// Registers a card as the window does after reading it, pumping the window's messages
        /// until the registration is over; returns the status line.
        /// </summary>
        private string Register()
        {
            // RegisterCard works from LatestCard, so an UnknownCard with this UID is put there
            // first.
            typeof(MainForm).GetField("LatestCard", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this.Form, new UnknownCard { Uid = 0x4D3C2B5A });

            // Every 100 ms each open form other than the main one, such as WebLogin, is recorded
            // and closed; ToArray copies the list first because closing a form changes OpenForms.
            System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 100 };
            closer.Tick += (sender, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f != this.Form).ToArray())
                {
                    this.Dialogs.Add(form.GetType());
                    form.Close();
                }
            };
            closer.Start();

            Call(this.Form, "RegisterCard");
            // Pumping lets the form's callbacks and the closer timer run; the loop ends once the
            // manager field is null or 30 seconds have passed.
            DateTime end = DateTime.Now.AddSeconds(30);
            do
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            while (Field<object>("CurrentRegistrationManager") != null && DateTime.Now < end);
            closer.Dispose();

            return Field<ToolStripStatusLabel>("StripStatusMainLabel").Text;
        }

        private T Field<T>(string name)
        {
            // Only private instance fields of MainForm are reached; a wrong name leaves GetField
            // null and the access throws.
            return (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this.Form);
        }

        private static void Call(object target, string method, params object[] args)
        {
            // Methods are matched by argument types: null counts as object and any EventArgs as
            // EventArgs, so (object, EventArgs) handlers match EventArgs.Empty, and Call with no
            // arguments finds a parameterless method such as RegisterCard.
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, args.Select(a => a == null ? typeof(object) : a is EventArgs ? typeof(EventArgs) : a.GetType()).ToArray(), null).Invoke(target, args);
        }
    }
}
