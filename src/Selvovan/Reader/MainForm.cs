/*
 * The main window of a tray card-reading program. It finds a card reader, shows each read card in
 * one of several stacked detail views, and passes the card to a CardRegistratorManager for
 * registration on the selected server. Reader, card and COM-port events are marshalled to the UI
 * thread with Invoke or BeginInvoke. Registration callbacks take RegistrationMutex and drop calls
 * from any manager other than CurrentRegistrationManager. TimerAutoSearch drives reader searches:
 * StartAutoSearch arms it, StopAutoSearch cancels it, and WndProc re-arms it after device-node
 * changes and session lock or unlock. Settings come from HKCU registry values through
 * RegistryHelper and from application settings.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using FensaRix.Selvovan.Reader.SisCardReaderService;
using FensaRix.CardReader.CardReading.Log;
using FensaRix.CardReader.CardReading.Reader.Omnikey;
using FensaRix.CardReader.CardReading.CardType.Valtti;
using FensaRix.CardReader.CardReading.CardType.CscsCard;
using FensaRix.CardReader.CardReading.CardType.CscsCardSmart;
using FensaRix.CardReader.CardReading.CardType.IevoFingerPrintCard;
using FensaRix.CardReader.CardReading.CardType.IPafCard;
using FensaRix.CardReader.CardReading.CardType.IPafCard.CardData;
using FensaRix.Utilities;
using FensaRix.CardReader.CardReading;
using FensaRix.CardReader.CardReading.CardType.ID06Card;
using FensaRix.CardReader.CardReading.CardType.UnknownCard;
using FensaRix.CardReader.CardReading.Event;
using FensaRix.CardReader.CardReading.Reader.GigaTms;
using FensaRix.CardReader.CardReading.CardType.BNIDCard;
using FensaRix.Selvovan.Reader.Properties;
using FensaRix.CardReader.CardReading.CardType.TemporaryCard;

namespace FensaRix.Selvovan.Reader
{
    /// <summary>
    /// Summary description for Form1.
    /// </summary>
    public partial class MainForm : Form
    {
        #region Contants

        protected const bool RegisterCardOnServer = true;

        /// <summary>
        /// Registry value names, read and written through RegistryHelper under the base key that
        /// ReadSettings opens. RegisterNameAutoStartSir is the exception: it is written under the
        /// Run key. RegisterNameLatestDevice holds a "port:speed" string written by OnComEvent and
        /// split again by SearchReader.
        /// </summary>
        protected const string RegisterNameAutoStart = "AutoStart";
        protected const string RegisterNameLatestDevice = "LatestDevice";
        protected const string RegisterNameAidKey = "AidKey";
        protected const string RegisterNameId06Key = "Id06Key";
        protected const string RegisterNameBnidKey = "BnidKey";
        protected const string RegisterNameAutoStartSir = "FensaRixSir";
        protected const string RegisterNameLanguage = "Language";
        protected const string RegisterNameEnableCscsSupportByDefault = "EnableCscsSupport";
        /// <summary>
        /// Keys read from the application configuration file in ReadSettings. Their values must
        /// pass bool.Parse, so only "true" or "false" in any letter case has an effect; anything
        /// else is ignored.
        /// </summary>
        protected const string AppConfigurationNameShowSelectServer = "ShowSelectServer";
        protected const string AppConfigurationNameEnableCscsSupportByDefault = "EnableCscsSupportByDefault";

        /// <summary>
        /// Per-user Run key path. WriteAutoStartValue creates it under HKEY_CURRENT_USER and either
        /// writes or deletes the RegisterNameAutoStartSir value there.
        /// </summary>
        protected const string RegisterAutostartPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Multipliers for ConvertToGrayscale. A white pixel (255, 255, 255) becomes gray 51 with
        /// 0.2 and gray 76 with 0.3, so the not-connected images come out darker than the waiting
        /// ones.
        /// </summary>
        protected const double GammaNotConnected = 0.2;
        protected const double GammaWaiting = 0.3;

        // Images
        protected Bitmap _NoReaderBitmap;
        /// <summary>
        /// Lazily built bitmap caches; null means not built yet. Each property below fills its
        /// cache on first use, and ClearImageCache nulls several of them so they are drawn again.
        /// </summary>
        protected Bitmap _WaitForSearchBitmap;
        protected Bitmap _NoCardBitmap;
        protected Bitmap _PutFingerBitmap;
        protected Bitmap _PutFingerAgainBitmap;
        protected Bitmap _FingerReaderIdleBitmap;
        protected Bitmap _ReadingBitmap;
        protected Bitmap _RegisterDoneBitmap;

        // Thumbnail positionering 
        protected const int ThumbnailFingerPrintLeftMargin = 10;
        /// <summary>
        /// Pixel sizes. UpdateLeftPanel uses ThumbnailFingerPrintTopMargin as the gap between the
        /// bottom of PictureBoxCard and the top of PanelFingerReading.
        /// </summary>
        protected const int ThumbnailFingerPrintTopMargin = 5;
        protected const int ThumbnailFingerPrintLabelX = 11;
        protected const int ThumbnailFingerPrintLabelY = 2;
        protected const int ThumbnailFingerPrintTopLineXMargin = 10;
        protected const int ThumbnailFingerPrintTopLineYMargin = 10;
        /// <summary>
        /// 128 by 128 sizes the grey box of WaitOnFingerPrintBoxBitmap, the same size that
        /// ScaleImage uses by default.
        /// </summary>
        protected const int ThumbnailFingerPrintHeight = 128;
        protected const int ThumbnailFingerPrintWidth = 128;
        protected const int ThumbnailFingerPrintSpacing = 10;

        protected const int ThumbnailFingerPrintOkErrorMarginHeight = 10;
        protected const int ThumbnailFingerPrintHeaderMarginHeight = 25;

        protected const int ThumbnailFingerPrintTextX = 60;
        protected const int ThumbnailFingerPrintTextY = 173;
        protected const int ThumbnailFingerPrintTextDualLineY = 163;

        /// <summary>
        /// Cache behind WaitOnFingerPrintBoxBitmap, built once and never cleared by
        /// ClearImageCache.
        /// </summary>
        protected Bitmap _WaitOnFingerPrintBoxBitmap;

        // Windows messages
        private const int WM_WTSSESSION_CHANGE = 0x02B1;
        /// <summary>
        /// WM_DEVICECHANGE and its DBT_ wParam codes are the standard Windows values. WndProc
        /// switches only on DBT_DEVICEARRIVAL, DBT_DEVNODES_CHANGED and DBT_DEVICEREMOVECOMPLETE.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEQUERYREMOVE = 0x8001;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const int DBT_DEVNODES_CHANGED = 0x0007;
        private const int DBT_DEVTYP_OEM = 0;
        private const int DBT_DEVTYP_DEVNODE = 1;
        private const int DBT_DEVTYP_VOLUME = 2;
        private const int DBT_DEVTYP_PORT = 3;
        private const int DBT_DEVTYP_NET = 4;
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private const int DBT_DEVTYP_HANDLE = 6;
        /// <summary>
        /// wParam codes of WM_WTSSESSION_CHANGE. WndProc treats lock and console disconnect of this
        /// process's session as a signal to drop the readers, and unlock and console connect as a
        /// signal to search again.
        /// </summary>
        private const int WTS_CONSOLE_CONNECT = 1;
        private const int WTS_CONSOLE_DISCONNECT = 2;
        private const int WTS_SESSION_LOCK = 7;
        private const int WTS_SESSION_UNLOCK = 8;
        /// <summary>
        /// The constructor registers with NOTIFY_FOR_ALL_SESSIONS, so events for other sessions
        /// also arrive. WndProc filters them by comparing the lParam session id with this process's
        /// session id.
        /// </summary>
        private const int NOTIFY_FOR_ALL_SESSIONS = 1;
        private const int NOTIFY_FOR_THIS_SESSION = 0;

        /// <summary>
        /// Delays in milliseconds for StartAutoSearch. The first search waits 10 s when started
        /// hidden, and a device change with no reader connected waits 5 s.
        /// </summary>
        private const int StartUpSearchDelay = 10000;
        private const int NewDeviceSearchDelay = 5000;

        #endregion

        #region Internal Types
        /// <summary>
        /// Chooses both the tray icon and its tooltip text in SetNotifyIcon.
        /// </summary>
        protected enum NotifyIconType
        {
            Normal,
            Searching,
            Disconnected
        }

        /// <summary>
        /// RegistrationMode holds On from RegisterCard until StopCardRegistration. While it is On,
        /// RunSmartCommand, CardRead, read steps and most reader events return early, so a new card
        /// cannot disturb a running registration.
        /// </summary>
        private enum RegistrationModeEnum
        {
            Off,
            On,
        }

        /// <summary>
        /// UpdateReaderStatus only ever computes NoReaderConnected or CardReaderConnected. Unknown
        /// is the field's default and is set again by MenuReaderFindAutomatic_Click, so the next
        /// scan counts as a change and may show a balloon tip.
        /// </summary>
        protected enum ReaderConnectionStatus
        {
            Unknown,
            NoReaderConnected,
            CardReaderConnected,
            FingerReaderConnected,
            TwoReadersConnected,
        }

        /// <summary>
        /// Signatures used to marshal work onto the UI thread through Invoke and BeginInvoke; each
        /// one matches the private method it wraps.
        /// </summary>
        private delegate void EventDelegate(object sender, System.EventArgs e);
        private delegate bool LoginRequestDelegate(ServerData server);
        private delegate void ReadStepDelegate(EventReadStep2 stepinfo);
        private delegate void RegisterDoneDelegate(RegisterResult result, string extraInfo);
        private delegate void ShowStepDelegate(int id);
        private delegate void StopCardRegistrationDelegate();

        #endregion

        #region Native
        /// <summary>
        /// P/Invoke declarations. The constructor and FormClosing register and unregister session
        /// notifications, and WndProc uses ProcessIdToSessionId to find this process's session.
        /// </summary>
        class Native
        {
            [System.Runtime.InteropServices.DllImport("Wtsapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
            public static extern bool WTSRegisterSessionNotification(IntPtr hWnd, uint Flags);

            [System.Runtime.InteropServices.DllImport("Wtsapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
            public static extern bool WTSUnRegisterSessionNotification(IntPtr hWnd);

            [System.Runtime.InteropServices.DllImport("Kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
            public static extern int WTSGetActiveConsoleSessionId();

            [System.Runtime.InteropServices.DllImport("Kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
            public static extern bool ProcessIdToSessionId(uint dwProcessId, out uint pSessionId);
        }
        #endregion

        #region Fields

        // Readers
        protected GnetPlusManager GnetPlusReader;
        /// <summary>
        /// Two reader objects that connect independently. Whichever one succeeds is handed to
        /// CardReadingManager.Reader through ConnectCardReader, and DisconnectReader stops both.
        /// </summary>
        protected CardMan OmniKeyReader;

        // Original images
        protected Image OriginalImage;
        /// <summary>
        /// Images taken from the designer in the constructor. Every generated card or finger bitmap
        /// starts from a copy of these. ImageHeight and ImageWidth are the card image's size and
        /// serve as drawing bounds.
        /// </summary>
        protected Image OriginalFingerImage;
        protected int ImageHeight;
        protected int ImageWidth;

        /// <summary>
        /// The last card read while registration was off. CardRead sets it, and CardInserted and an
        /// Ok or BadImages result clear it. RunSmartCommand registers it again if the card is still
        /// on the reader.
        /// </summary>
        private CardReader.CardReading.ICard LatestCard = null;
        /// <summary>
        /// Set while the About, server or language dialog is open. RegisterCard and CheckFocus
        /// return at once, so a card read meanwhile is shown but neither registered nor allowed to
        /// pull the window forward.
        /// </summary>
        private volatile bool IgnoreNewCard = false;
        /// <summary>
        /// FormClosing cancels the close and only hides the form unless this is true. The exit menu
        /// items set it, and so does any close that the user did not start.
        /// </summary>
        protected bool AllowClosing = false;
        protected bool SilentNotifySuccessfulConnection = false;
        /// <summary>
        /// Holds the selectable servers. Its SelectedItem supplies the web service URL, the service
        /// name and the server type handed to CardRegistratorManager.
        /// </summary>
        protected ServerManager ServerManager = null;
        protected bool ShowSelectServer = false;
        /// <summary>
        /// Used by ShowWindow to raise the window, and by CheckFocus to test whether this form
        /// already is the foreground window.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        // Template brush and pen for animation purposes.
        protected Brush MarkBrush = new SolidBrush(Color.FromArgb(148, Color.Red));
        protected Pen MarkPen = new Pen(new SolidBrush(Color.FromArgb(148, Color.Red)), 3);

        // Web service.
        private CardReaderService Sis2Service = new CardReaderService();
        /// <summary>
        /// Shared with each CardRegistratorManager through ServerData. Logging out blanks the user
        /// name and password, and UpdateAccountInfo and ShowCardMessageNotify read the user name.
        /// </summary>
        private Credentials Sis2Credentials = new Credentials();
        /// <summary>
        /// SetLabelTextAndLog drops the oldest entries so StatusLog never keeps more than 250
        /// items.
        /// </summary>
        private const int MaxStatusLogSize = 250;
        /// <summary>
        /// Port and speed of the serial reader. They are loaded from the registry in SearchReader
        /// or taken from a ReaderFound event, and shown in the status text when the reader is not
        /// OmniKeyReader.
        /// </summary>
        private string LatestSuccessfulPort = "";
        private int LatestSuccessfulBaudRate = 19200;
        /// <summary>
        /// False from a session lock or console disconnect until unlock or connect. While false,
        /// StartAutoSearchIfUserIsRunning does nothing and UpdateReaderStatus shows no balloon
        /// tips.
        /// </summary>
        private bool UserIsRunning = true;

        // Reader
        protected bool ReconnectAtLogin = true;
        /// <summary>
        /// Holds StatusLogItem entries for every status text, including lines cut from the status
        /// strip; a double click on the status strip shows them.
        /// </summary>
        protected System.Collections.ArrayList StatusLog = new ArrayList();
        protected CardReadingManager CardReadingManager;
        /// <summary>
        /// Result of the previous UpdateReaderStatus. Balloon tips appear only when the status
        /// changes, and DeviceNodesChanges uses it to choose between a 5 s search and the 15 s
        /// pre-start timer.
        /// </summary>
        protected MainForm.ReaderConnectionStatus LastScanReaderConnectionStatus;

        // Registration
        private volatile RegistrationModeEnum RegistrationMode;
        /// <summary>
        /// The manager of the running registration. Callbacks from any other instance are ignored,
        /// and StopCardRegistration sets this to null so late callbacks from a stopped manager are
        /// dropped.
        /// </summary>
        private CardRegistratorManager CurrentRegistrationManager;
        /// <summary>
        /// Set when a card forced the window forward. RegisterDone then hides the form after an Ok
        /// result. StopCardRegistration and StopAutoHiding clear it.
        /// </summary>
        private bool AutoHideAfterSuccessfulRegistration;
        /// <summary>
        /// Non-null only while LoginRequest's dialog is open. A card detected or read during
        /// registration closes that dialog, and StopAutoHiding keeps auto-hide while it is open.
        /// </summary>
        private volatile WebLogin CurrentWebLoginForm;
        /// <summary>
        /// Guards RegistrationMode and CurrentRegistrationManager across RegisterCard, the manager
        /// callbacks, the delayed-show timer and OnStopCardRegistration.
        /// </summary>
        private object RegistrationMutex = new object();

        /// <summary>
        /// Set by the constructor for a hidden start and consumed once by MainForm_Shown.
        /// </summary>
        private bool HideOnShow;

        // Controls
        private Control[] LargeControls;

        // Language.
        string Language = "";
        /// <summary>
        /// Format string loaded after the language is set. UpdateAccountInfo fills its {0} with the
        /// user name.
        /// </summary>
        string SignedInAs = "";

        /// <summary>
        /// DeviceNodesChanges skips searching within 5 s of this time. CardDetected, CardLost and
        /// CardRead refresh it through ResetCardDetectionTimer.
        /// </summary>
        protected DateTime LatestCardDetectedTime = DateTime.MinValue;

        // Cached reading images.
        protected System.Collections.Hashtable ImageList = new Hashtable();

        #endregion

        #region Construction

        /// <summary>
        /// The order of the steps matters. Readers and CardReadingManager exist before
        /// ReadSettings, because EnableCscs and OnlySendCardID write to the manager. The language
        /// is set before any text is loaded. OriginalImage is saved before NoReaderBitmap is drawn
        /// from it. ServerManager is built after ShowSelectServer is read. startHidden chooses a 10
        /// s first search and a minimised first show.
        /// </summary>
        public MainForm(bool startHidden)
        {
            this.InitializeComponent();

            // Start log
            StoredLogManager.Init();
            // Opens the stored log first so that later steps, such as ConnectCardReader, can write
            // to it.
            StoredLogManager.Write("Starting SIR " + Version.WebServiceSis1ApplicationVersion + ".");

            // Get readers
            GnetPlusReader = new GnetPlusManager(true);
            OmniKeyReader = new CardMan();

            // Get readers manager
            CardReadingManager = new CardReadingManager(true);

            // All views that share the main detail area. ShowLargeControl makes exactly one of
            // them visible, and ClearCardInfo blanks the value column of those that are ListViews.
            LargeControls = new Control[] { ListViewCardPropertiesSelvovan, ListViewCardPropertiesDefault, ListViewCardPropertiesBnid, ListViewCardPropertiesCscs, ListViewCardPropertiesCscsSmart, ListViewCardPropertiesTemporary, ListViewCardPropertiesIpaf, ListViewCardPropertiesValtti, ListViewCardPropertiesUnknown, PictureBoxFingerPrint };
            // All large controls take the Selvovan list's position and size, so ShowLargeControl can
            // switch between them in the same place whatever the designer layout.
            foreach (Control control in LargeControls)
            {
                if (control != ListViewCardPropertiesSelvovan) CopyPositionAndSize(control, ListViewCardPropertiesSelvovan);
            }

            // The empty default view is shown until a card of a known type is read.
            ShowLargeControl(ListViewCardPropertiesDefault);

            // Must run before the language check below, because Language is only filled from the
            // registry here.
            this.ReadSettings();

            // Check if there is any saved language information. If no, show Language Form.
            if (Language.Equals(""))
            {
                // Show language form
                Language lang = new Language(this, Language, true);
                // Shown modally when no language is stored. Whatever Language holds after the
                // dialog closes is passed to StringResources.SetLanguage next.
                lang.ShowDialog(this);
            }

            // Set language
            StringResources.SetLanguage(Language);
            // Loaded once, so UpdateAccountInfo keeps using this language's format for the rest of
            // the run.
            SignedInAs = StringResources.LoadString("FormStatusLoggedInAs");

            // Controls
            MenuFile.Text = StringResources.LoadString("FormMainMenuFile");
            // Replaces the designer's Swedish menu texts with strings in the chosen language.
            MenuFileLogOut.Text = StringResources.LoadString("FormMainMenuFileLogout");
            MenuFileLogOut.ToolTipText = StringResources.LoadString("FormMainMenuFileLogoutTip");
            MenuFileExit.Text = StringResources.LoadString("FormMainMenuFileExit");
            MenuFileExit.ToolTipText = StringResources.LoadString("FormMainMenuFileExitTip");
            ToolStripMenuItemExit.Text = StringResources.LoadString("FormMainMenuFileExit");
            MenuReader.Text = StringResources.LoadString("FormMainMenuReader");
            MenuReaderFindAutomatic.Text = StringResources.LoadString("FormMainMenuReaderFindAuto");
            MenuReaderFindAutomatic.ToolTipText = StringResources.LoadString("FormMainMenuReaderFindAutoTip");
            MenuReaderDisconnect.Text = StringResources.LoadString("FormMainMenuReaderDisconnect");
            MenuReaderDisconnect.ToolTipText = StringResources.LoadString("FormMainMenuReaderDisconnectTip");
            MenuReaderTest.Text = StringResources.LoadString("FormMainMenuReaderTest");
            MenuReaderTest.ToolTipText = StringResources.LoadString("FormMainMenuReaderTestTip");
            MenuReaderVersion.Text = StringResources.LoadString("FormMainMenuReaderVersion");
            MenuReaderVersion.ToolTipText = StringResources.LoadString("FormMainMenuReaderVersionTip");
            MenuReaderDeleteKeys.Text = StringResources.LoadString("FormMainMenuReaderDeleteKeys");
            MenuReaderDeleteKeys.ToolTipText = StringResources.LoadString("FormMainMenuReaderDeleteKeysTip");
            MenuUpdateReader.Text = StringResources.LoadString("FormMainMenuReaderUpdate");
            MenuSettings.Text = StringResources.LoadString("FormMainMenuSettings");
            MenuSettingsStartAtLogin.Text = StringResources.LoadString("FormMainMenuSettingsStartAtLogin");
            MenuSettingsStartAtLogin.ToolTipText = StringResources.LoadString("FormMainMenuSettingsStartAtLoginTip");
            MenuSettingsSelectServer.Text = StringResources.LoadString("FormMainMenuSettingsAddServer");
            MenuSettingsSelectLanguage.Text = StringResources.LoadString("FormMainMenuSettingsSelectLanguage");
            MenuSettingsSelectLanguage.ToolTipText = StringResources.LoadString("FormMainMenuSettingsSelectLanguageTip");
            MenuSettingsEnableCSCSSupport.Text = StringResources.LoadString("FormMainMenuSettingsEnableCscsSupport");
            MenuHelp.Text = StringResources.LoadString("FormMainMenuHelp");
            MenuHelpAbout.Text = StringResources.LoadString("FormMainMenuHelpAbout");
            MenuHelpAbout.ToolTipText = StringResources.LoadString("FormMainMenuHelpAboutTip");

            // Groups and Items are indexed by position. These indexes must follow the designer's
            // AddRange order and the order of the value arrays that CardRead passes to
            // ShowCardProperties.
            ListViewCardPropertiesSelvovan.Groups[0].Header = StringResources.LoadString("FormMainGroupCompany");
            ListViewCardPropertiesSelvovan.Groups[1].Header = StringResources.LoadString("FormMainGroupPerson");
            ListViewCardPropertiesSelvovan.Groups[2].Header = StringResources.LoadString("FormMainGroupEmergencyContact");
            ListViewCardPropertiesSelvovan.Groups[3].Header = StringResources.LoadString("FormMainGroupCardInfo");
            ListViewCardPropertiesSelvovan.Items[0].Text = StringResources.LoadString("FormMainCompanyName");
            ListViewCardPropertiesSelvovan.Items[1].Text = StringResources.LoadString("FormMainCompanyNumber");
            ListViewCardPropertiesSelvovan.Items[2].Text = StringResources.LoadString("FormMainPersonName");
            ListViewCardPropertiesSelvovan.Items[3].Text = StringResources.LoadString("FormMainPersonPhone");
            ListViewCardPropertiesSelvovan.Items[4].Text = StringResources.LoadString("FormMainEmergencyName");
            ListViewCardPropertiesSelvovan.Items[5].Text = StringResources.LoadString("FormMainEmergencyPhone");
            ListViewCardPropertiesSelvovan.Items[6].Text = StringResources.LoadString("FormMainCardNumber");
            ListViewCardPropertiesSelvovan.Items[7].Text = StringResources.LoadString("FormMainExpireDate");
            ListViewCardPropertiesSelvovan.Items[8].Text = StringResources.LoadString("FormMainVersion");

            // This view has no relative group, so it has three groups and five items, and the
            // card-info group sits at index 2.
            ListViewCardPropertiesBnid.Groups[0].Header = StringResources.LoadString("FormMainGroupCompany");
            ListViewCardPropertiesBnid.Groups[1].Header = StringResources.LoadString("FormMainGroupPerson");
            ListViewCardPropertiesBnid.Groups[2].Header = StringResources.LoadString("FormMainGroupCardInfo");
            ListViewCardPropertiesBnid.Items[0].Text = StringResources.LoadString("FormMainCompanyName");
            ListViewCardPropertiesBnid.Items[1].Text = StringResources.LoadString("FormMainCompanyNumber");
            ListViewCardPropertiesBnid.Items[2].Text = StringResources.LoadString("FormMainPersonName");
            ListViewCardPropertiesBnid.Items[3].Text = StringResources.LoadString("FormMainCardNumber");
            ListViewCardPropertiesBnid.Items[4].Text = StringResources.LoadString("FormMainExpireDate");

            // The CSCS view has only person, card and CSCS-data groups. Its eight items match the
            // eight values that CardRead builds for a CscsCard.
            ListViewCardPropertiesCscs.Groups[0].Header = StringResources.LoadString("FormMainGroupPerson");
            ListViewCardPropertiesCscs.Groups[1].Header = StringResources.LoadString("FormMainGroupCardInfo");
            ListViewCardPropertiesCscs.Groups[2].Header = StringResources.LoadString("FormMainGroupCscsData");
            ListViewCardPropertiesCscs.Items[0].Text = StringResources.LoadString("FormMainPersonName");
            ListViewCardPropertiesCscs.Items[1].Text = StringResources.LoadString("FormMainCardNumber");
            ListViewCardPropertiesCscs.Items[2].Text = StringResources.LoadString("FormMainExpireDate");
            ListViewCardPropertiesCscs.Items[3].Text = StringResources.LoadString("FormMainSchemeId");
            ListViewCardPropertiesCscs.Items[4].Text = StringResources.LoadString("FormMainCardType");
            ListViewCardPropertiesCscs.Items[5].Text = StringResources.LoadString("FormMainOccupation1");
            ListViewCardPropertiesCscs.Items[6].Text = StringResources.LoadString("FormMainOccupation2");
            ListViewCardPropertiesCscs.Items[7].Text = StringResources.LoadString("FormMainOccupation3");

            // The smart-card view's seven items match the seven values that CardRead builds for a
            // CscsCardSmart.
            ListViewCardPropertiesCscsSmart.Groups[0].Header = StringResources.LoadString("FormMainGroupPerson");
            ListViewCardPropertiesCscsSmart.Groups[1].Header = StringResources.LoadString("FormMainGroupCardInfo");
            ListViewCardPropertiesCscsSmart.Groups[2].Header = StringResources.LoadString("FormMainGroupCscsData");
            ListViewCardPropertiesCscsSmart.Items[0].Text = StringResources.LoadString("FormMainPersonName");
            ListViewCardPropertiesCscsSmart.Items[1].Text = StringResources.LoadString("FormMainCardNumber");
            ListViewCardPropertiesCscsSmart.Items[2].Text = StringResources.LoadString("FormMainExpireDate");
            // These two resource keys have no FormMain prefix, unlike the other item labels.
            ListViewCardPropertiesCscsSmart.Items[3].Text = StringResources.LoadString("CardColour");
            ListViewCardPropertiesCscsSmart.Items[4].Text = StringResources.LoadString("Foil");
            ListViewCardPropertiesCscsSmart.Items[5].Text = StringResources.LoadString("FormMainSchemeId");
            ListViewCardPropertiesCscsSmart.Items[6].Text = StringResources.LoadString("FormMainCardType");

            // The temporary-card view has a single group with its own header key and two items.
            ListViewCardPropertiesTemporary.Groups[0].Header = StringResources.LoadString("FormMainGroupCardTemporaryHeader");
            ListViewCardPropertiesTemporary.Items[0].Text = StringResources.LoadString("FormMainCardNumber");
            ListViewCardPropertiesTemporary.Items[1].Text = StringResources.LoadString("FormMainExpireDate");

            // The IPAF view's third group keeps its designer header, because only groups 0 and 1
            // are relabelled here.
            ListViewCardPropertiesIpaf.Groups[0].Header = StringResources.LoadString("FormMainGroupPerson");
            ListViewCardPropertiesIpaf.Groups[1].Header = StringResources.LoadString("FormMainGroupCardInfo");
            ListViewCardPropertiesIpaf.Items[0].Text = StringResources.LoadString("FormMainPersonName");
            ListViewCardPropertiesIpaf.Items[1].Text = StringResources.LoadString("FormMainExpireDate");

            // Valtti and Unknown views each have one group with one card-type row. CardRead fills
            // the value column with a fixed text.
            ListViewCardPropertiesValtti.Groups[0].Header = StringResources.LoadString("FormMainGroupCardInfo");
            ListViewCardPropertiesValtti.Items[0].Text = StringResources.LoadString("FormMainCardType");

            ListViewCardPropertiesUnknown.Groups[0].Header = StringResources.LoadString("FormMainGroupCardInfo");
            ListViewCardPropertiesUnknown.Items[0].Text = StringResources.LoadString("FormMainCardType");

            ButtonCancelRegistration.Text = StringResources.LoadString("FormRegisterCardButtonCancel");
            ButtonReadFinger.Text = StringResources.LoadString("ButtonReadFinger");

            // Save original find image and limits.
            this.OriginalImage = this.PictureBoxCard.Image;
            // The originals are saved before PictureBoxCard.Image is replaced below, because every
            // generated bitmap is drawn from them.
            this.OriginalFingerImage = this.PictureBoxFinger.Image;
            this.ImageHeight = OriginalImage.Size.Height;
            this.ImageWidth = OriginalImage.Size.Width;

            // Show warning image
            this.PictureBoxCard.Image = NoReaderBitmap;
            // The two extra pixels leave room for the one-pixel FixedSingle border on each side.
            this.PictureBoxCard.Size = new Size(ImageWidth + 2, ImageHeight + 2);

            // Subscribe to reader events
            CardReadingManager.OnGenericReaderEvent += new System.EventHandler(this.CardReadingManager_OnGenericReaderEvent);
            // These handlers only marshal the event to the UI thread and swallow the exceptions
            // they catch; the private handler each one invokes does the work.
            CardReadingManager.OnReadError += new System.EventHandler(this.CardReadingManager_OnReadError);
            CardReadingManager.OnCardRead += new System.EventHandler(this.CardReadingManager_OnCardRead);
            CardReadingManager.OnReadStep += new System.EventHandler(this.CardReadingManager_OnReadStep);
            GnetPlusReader.OnGnetPlusReaderEvent += new System.EventHandler(this.GnetPlusReader_OnGnetPlusReaderEvent);
            GnetPlusReader.OnGnetPlusComEvent += new System.EventHandler(this.GnetPluseader_OnGnetPlusComEvent);

            // Set server configuration manager
            this.ServerManager = new ServerManager(this.ShowSelectServer);
            // Points the web service proxy at the selected server's URL before any registration
            // can start.
            this.UpdateWebServicesSettings();

            // Any exception here is swallowed. Session lock and unlock handling in WndProc then
            // never triggers.
            try
            {
                // Register session change. (http://msdn.microsoft.com/en-us/library/aa383841.aspx)
                Native.WTSRegisterSessionNotification(this.Handle, (uint)NOTIFY_FOR_ALL_SESSIONS);
            }
            catch (Exception)
            { }

            // A hidden start waits 10 s before the first search; a visible start waits 250 ms.
            if (startHidden)
            {
                StartAutoSearch(StartUpSearchDelay);
            }
            else
            {
                StartAutoSearch(250);
            }

            // Set icon color
            this.SetNotifyIcon(NotifyIconType.Disconnected);

            // Applied in MainForm_Shown, because changing the window state before the form is
            // shown would not stick.
            if (startHidden)
            {
                this.HideOnShow = true;
            }

            // Enable CSCSCard support
            MenuSettingsEnableCSCSSupport.Visible = false;
            // The CSCS menu item and its separator are always hidden here, while EnableCscs in
            // ReadSettings still applies the stored setting.
            toolStripMenuItem2.Visible = false;
            // The filter sees every message the application loop dispatches, not only this form's.
            Application.AddMessageFilter(new UserControlListener(this));
        }

        /// <summary>
        /// Runs each time the form is shown. A hidden start is minimised here, and MainForm_Resize
        /// then hides it to the tray.
        /// </summary>
        private void MainForm_Shown(object sender, EventArgs e)
        {
            if (this.HideOnShow)
            {
                this.HideOnShow = false;
                this.WindowState = FormWindowState.Minimized;
            }

            // While start-at-login is off, the user is asked on each show whether to enable it.
            // When it is on, the Run entry is only checked against the current path.
            if (!this.MenuSettingsStartAtLogin.Checked)
            {
                if (MessageBox.Show(StringResources.LoadString("PopupTextAlwaysAutoStart"), StringResources.LoadString("PopupHeaderAlwaysAutoStart"), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
                {
                    this.MenuSettingsStartAtLogin.Checked = true;
                    // Stores a bool, whose text "True" is not "0", so ReadSettings reads it back
                    // as checked, just like the "1" written by the menu handler.
                    RegistryHelper.SetValue(RegisterNameAutoStart, true);
                    this.WriteAutoStartValue();
                }
            }
            else
            {
                this.VerifyWrittenAutostartPathString();
            }
        }
        #endregion

        #region Clean up
        /// <summary>
        /// Stops the serial reader and releases the OmniKey reader before the components are
        /// disposed, whether or not disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Stop communication
            GnetPlusReader.Stop();
            OmniKeyReader.ReleaseReader();

            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Update web service settings.
        /// </summary>
        private void UpdateWebServicesSettings()
        {
            // Must run again after the server selection changes; MenuSettingsSelectServer_Click
            // does so only for a valid URL.
            this.Sis2Service.Url = this.ServerManager.SelectedItem.WebServiceUrl;
        }

        /// <summary>
        /// Set notify icon.
        /// </summary>
        /// <param name="iconType"></param>
        protected void SetNotifyIcon(NotifyIconType iconType)
        {
            // An icon type matching none of the branches leaves the icon null. Exceptions, for
            // example from resource loading, are swallowed and leave the old icon in place.
            try
            {

                Icon icon = null;
                if (NotifyIconType.Normal == iconType)
                {
                    this.MainNotifyIcon.Text = StringResources.LoadString("NotifyTitleConnected");
                    icon = Properties.Resources.NotifyOk;
                }
                else if (NotifyIconType.Searching == iconType)
                {
                    this.MainNotifyIcon.Text = StringResources.LoadString("NotifyTitleSearching");
                    icon = Properties.Resources.NotifyLoading;
                }
                else if (NotifyIconType.Disconnected == iconType)
                {
                    this.MainNotifyIcon.Text = StringResources.LoadString("NotifyTitleDisconnected");
                    icon = Properties.Resources.NotifyError;
                }

                MainNotifyIcon.Icon = icon;
            }
            catch (Exception)
            { ; }
        }

        /// <summary>
        /// Changes only the field and the registry value. Texts already loaded in the constructor
        /// are not reloaded here.
        /// </summary>
        public void SetLanguage(string lang)
        {
            this.Language = lang;
            RegistryHelper.SetValue(RegisterNameLanguage, lang);
        }

        /// <summary>
        /// Read configuration.
        /// </summary>
        protected void ReadSettings()
        {
            // Load registry
            try
            {
                // Creates or opens HKCU\Software\FensaRix\SIR as RegistryHelper's base key. A
                // failure is swallowed and the reads below then go through whatever base key
                // RegistryHelper already holds.
                RegistryHelper.BaseKey = Registry.CurrentUser.CreateSubKey(@"Software\FensaRix\SIR");
            }
            catch (Exception) { }

            object val = RegistryHelper.GetValue(RegisterNameAutoStart);
            if (null != val)
            {
                // Any stored value other than "0" checks the item: "1" and "True" both check it. A
                // missing value keeps the designer default, which is checked.
                this.MenuSettingsStartAtLogin.Checked = (val.ToString() != "0");
            }

            // Language
            val = RegistryHelper.GetValue(RegisterNameLanguage);
            if (null != val)
            {
                this.Language = val.ToString();
            }

            // Application Configuration File
            val = System.Configuration.ConfigurationManager.AppSettings[MainForm.AppConfigurationNameShowSelectServer];
            if (null != val)
            {
                try
                {
                    // bool.Parse throws on anything other than true or false, and the catch then
                    // leaves the server menu hidden.
                    this.ShowSelectServer = bool.Parse(val.ToString());
                    this.MenuSettingsSelectServer.Visible = this.ShowSelectServer;
                    this.MenuSettingsSelectServerSeparator.Visible = this.ShowSelectServer;
                }
                catch (Exception) { }
            }

            // The configuration file gives the default, and a registry value overrides it.
            // bool.TryParse sets its out value to false on failure, so an unparsable registry
            // value turns CSCS support off even if the configuration said true.
            bool savedCscsByDefault = false;
            val = System.Configuration.ConfigurationManager.AppSettings[MainForm.AppConfigurationNameEnableCscsSupportByDefault];
            if (null != val)
            {
                try
                {
                    savedCscsByDefault = bool.Parse(val.ToString());
                }
                catch (Exception) { }
            }
            try
            {
                // Registry
                object registryCscsByDefault = RegistryHelper.GetValue(MainForm.RegisterNameEnableCscsSupportByDefault);
                if (null != registryCscsByDefault)
                {
                    bool.TryParse(registryCscsByDefault.ToString(), out savedCscsByDefault);
                }
            }
            catch (Exception) { }

            // Enable CSCSCard support
            this.EnableCscs(savedCscsByDefault);

            // The setting can only switch OnlySendCardID on. False, absent or unparsable values
            // leave the manager's own default.
            val = System.Configuration.ConfigurationManager.AppSettings["OnlySendCardID"];
            if (null != val)
            {
                try
                {
                    if (bool.Parse(val.ToString()))
                    {
                        CardReadingManager.OnlySendCardID = true;
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Create byte key from setting.
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        protected byte[] CreateByteKey(object x)
        {
            // Parses a hex string into 6 bytes, most significant first; for example "123456789ABC"
            // gives 12 34 56 78 9A BC. A null input or a parse failure returns null. Bits above
            // the lowest 48 are dropped.
            try
            {
                if (null == x)
                {
                    return null;
                }


                // NumberStyles.HexNumber accepts hex digits and surrounding white space, but no
                // "0x" prefix and no sign.
                long l = long.Parse(x.ToString(), System.Globalization.NumberStyles.HexNumber);

                byte[] key = new byte[6];
                for (Int32 n = 0; n < 6; n++)
                {
                    // Byte n takes bits (5-n)*8 to (5-n)*8+7, so byte 0 holds bits 40-47 and byte
                    // 5 holds bits 0-7.
                    key[n] = (byte)(l >> ((5 - n) * 8));
                }

                return key;
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Write registry key for autorun.
        /// </summary>
        private void WriteAutoStartValue()
        {
            // Mirrors the start-at-login menu state into the Run key. Any registry exception is
            // swallowed, leaving the Run entry unchanged.
            try
            {
                using (RegistryKey RunKey = Registry.CurrentUser.CreateSubKey(MainForm.RegisterAutostartPath))
                {
                    if (this.MenuSettingsStartAtLogin.Checked)
                    {
                        RegistryHelper.SetValue(RunKey, MainForm.RegisterNameAutoStartSir, this.AutostartPathString);
                    }
                    else
                    {
                        RegistryHelper.DeleteValue(RunKey, MainForm.RegisterNameAutoStartSir);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        protected string AutostartPathString
        {
            get
            {
                // The starter program lives next to the running executable, and the arguments ask
                // it for a hidden start after a delay.
                return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "SirStarter.exe") + " /hidden /delay=30";
            }
        }

        protected string WrittenAutostartPathString
        {
            get
            {
                // Any exception while opening or reading the Run value returns an empty string,
                // which never equals AutostartPathString, so the verify step writes it again.
                try
                {
                    using (RegistryKey RunKey = Registry.CurrentUser.CreateSubKey(MainForm.RegisterAutostartPath))
                    {
                        return RegistryHelper.GetValue(RunKey, MainForm.RegisterNameAutoStartSir).ToString();
                    }
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        protected void VerifyWrittenAutostartPathString()
        {
            // Rewrites the Run entry when it is checked but differs from the current path, for
            // example after the program's folder has changed.
            if (this.MenuSettingsStartAtLogin.Checked && this.WrittenAutostartPathString != this.AutostartPathString)
            {
                this.WriteAutoStartValue();
            }
        }

        private void SetLeftPanelToWaitMode()
        {
            // Hides the finger panel and shows the wait image, replacing the no-reader image that
            // DisconnectReader has just set.
            this.PanelFingerReading.Visible = false;
            this.PictureBoxCard.Image = this.WaitForSearchBitmap;
            this.PictureBoxCard.Visible = true;
        }

        private void UpdateLeftPanel()
        {
            // Finger reading is passed as false, so this overload always hides PanelFingerReading.
            bool cardReadingIsAvaible = this.CardReadingManager.IsReaderConnected();
            bool fingerReadingIsAvalible = false;
            this.UpdateLeftPanel(cardReadingIsAvaible, fingerReadingIsAvalible);
        }

        /// <summary>
        /// With nothing available, the no-reader image is shown and the method returns. Otherwise
        /// the card picture shows only when a card reader exists, and the finger panel moves below
        /// it or takes its place.
        /// </summary>
        private void UpdateLeftPanel(bool cardReadingIsAvaible, bool fingerReadingIsAvalible)
        {
            // Nothing is connected, present an image for disconnected reader.
            if (!cardReadingIsAvaible && !fingerReadingIsAvalible)
            {
                this.PanelFingerReading.Visible = false;
                this.PictureBoxCard.Visible = true;
                this.PictureBoxCard.Image = this.NoReaderBitmap;
                return;
            }

            // Update card reader position.
            this.PictureBoxCard.Visible = cardReadingIsAvaible;
            if (cardReadingIsAvaible)
            {
                this.PictureBoxCard.Image = this.NoCardBitmap;
                // Puts the finger panel 5 pixels below the card picture.
                this.PanelFingerReading.Top = this.PictureBoxCard.Bottom + ThumbnailFingerPrintTopMargin;
            }
            else
            {
                this.PanelFingerReading.Top = this.PictureBoxCard.Top;
            }

            // Update finger reader position
            if (fingerReadingIsAvalible)
            {
                this.PictureBoxFinger.Image = this.FingerReaderIdleBitmap;
            }

            this.PanelFingerReading.Visible = fingerReadingIsAvalible;
        }

        protected void UpdateReaderStatus()
        {
            // Cancels a pending autosearch first; its tick would call SearchReader, which
            // disconnects the reader that was just found.
            this.StopAutoSearch();

            MainForm.ReaderConnectionStatus currentReaderConnectionStatus = MainForm.ReaderConnectionStatus.Unknown;
            // The status comes only from CardReadingManager, so FingerReaderConnected and
            // TwoReadersConnected are never produced here.
            if (this.CardReadingManager.IsReaderConnected())
            {
                currentReaderConnectionStatus = MainForm.ReaderConnectionStatus.CardReaderConnected;
            }
            else
            {
                currentReaderConnectionStatus = MainForm.ReaderConnectionStatus.NoReaderConnected;
            }


            if (MainForm.ReaderConnectionStatus.NoReaderConnected == currentReaderConnectionStatus)
            {
                StoredLogManager.Write("No reader found.");
                this.SetLabelStatus("NoReaderFound");
            }
            else // Reader is found         
            {
                // Update window
                string readerName = "";
                string info = "";

                if (this.CardReadingManager.IsReaderConnected())
                {
                    // The OmniKey reader is named by its reported reader name; any other reader is
                    // described by the saved port and speed.
                    if (this.OmniKeyReader.IsReaderConnected())
                    {
                        readerName = String.Format(StringResources.LoadString("ReaderFoundNoPort"), this.OmniKeyReader.GetReaderName());
                    }
                    else
                    {
                        readerName = String.Format(StringResources.LoadString("ReaderFound"), LatestSuccessfulPort, LatestSuccessfulBaudRate);
                    }
                }

                // info stays empty, so Trim only removes the trailing space after readerName.
                this.SetLabelTextAndLog((readerName + " " + info).Trim());
            }

            // Set icon
            if (currentReaderConnectionStatus == MainForm.ReaderConnectionStatus.NoReaderConnected)
            {
                this.SetNotifyIcon(NotifyIconType.Disconnected);
            }
            else
            {
                this.SetNotifyIcon(NotifyIconType.Normal);
            }

            // Show as bubble if minimized, only if not all readers where connected before. E.g. notify form appears after log off and login.
            if (LastScanReaderConnectionStatus != currentReaderConnectionStatus)
            {
                // Notify if minimized
                if (!this.Visible && this.UserIsRunning)
                {
                    if (currentReaderConnectionStatus == MainForm.ReaderConnectionStatus.NoReaderConnected)
                    {
                        // The first scan without a reader gives a "no reader" tip. A change from a
                        // connected state gives a "disconnected" tip. NoReader to NoReader never
                        // gets here because the status did not change.
                        if (MainForm.ReaderConnectionStatus.Unknown == LastScanReaderConnectionStatus)
                        {
                            this.MainNotifyIcon.ShowBalloonTip(5000, StringResources.LoadString("NotifyNoReaderTitle"), StringResources.LoadString("NotifyNoReader"), ToolTipIcon.Error);
                        }

                        else if (LastScanReaderConnectionStatus != MainForm.ReaderConnectionStatus.NoReaderConnected)
                        {
                            this.MainNotifyIcon.ShowBalloonTip(5000, StringResources.LoadString("NotifyReaderDisconnectedTitle"), StringResources.LoadString("NotifyReaderDisconnected"), ToolTipIcon.Warning);
                        }
                    }
                    else if (currentReaderConnectionStatus == MainForm.ReaderConnectionStatus.CardReaderConnected)
                    {
                        this.MainNotifyIcon.ShowBalloonTip(5000, StringResources.LoadString("NotifyReaderFoundTitle"), StringResources.LoadString("NotifyReaderFound"), ToolTipIcon.Info);
                    }
                    else if (currentReaderConnectionStatus == MainForm.ReaderConnectionStatus.FingerReaderConnected)
                    {
                        this.MainNotifyIcon.ShowBalloonTip(5000, StringResources.LoadString("NotifyFingerReaderFoundTitle"), StringResources.LoadString("NotifyFingerReaderFound"), ToolTipIcon.Info);
                    }
                    else
                    {
                        this.MainNotifyIcon.ShowBalloonTip(5000, StringResources.LoadString("NotifyCardFingerReaderFoundTitle"), StringResources.LoadString("NotifyCardFingerReaderFound"), ToolTipIcon.Info);
                    }
                }

                // Updated only on a change, inside this block.
                LastScanReaderConnectionStatus = currentReaderConnectionStatus;
            }

            // Show readers
            this.UpdateLeftPanel();

            // Update main menu
            this.MenuReaderFindAutomatic.Enabled = (currentReaderConnectionStatus == MainForm.ReaderConnectionStatus.NoReaderConnected);
            // Test, version and delete-keys talk to GnetPlusReader directly, so they are enabled
            // only when that reader is connected, even if OmniKeyReader is in use.
            this.MenuReaderTest.Enabled = this.MenuReaderVersion.Enabled = this.MenuReaderDeleteKeys.Enabled = this.GnetPlusReader.ReaderIsConnected;
            this.MenuUpdateReader.Visible = this.GnetPlusReader.ReaderIsConnected;
        }

        protected void SearchReader()
        {
            this.SearchReader(false);
        }

        /// <summary>
        /// Disconnect first and then set the wait image, because DisconnectReader puts the
        /// no-reader image in place. OmniKeyReader is tried first. Otherwise GnetPlusReader starts,
        /// and its result arrives later in OnComEvent as ReaderFound or NoReaderFound.
        /// </summary>
        protected void SearchReader(bool silentSuccess)
        {
            try
            {
                this.DisconnectReader(false);
                this.SetLeftPanelToWaitMode();
                this.StopAutoSearch();
                this.SetNotifyIcon(NotifyIconType.Searching);

                // Stored here and not read again in this class.
                this.SilentNotifySuccessfulConnection = silentSuccess;

                // First check for OmniKey
                if (this.SearchOmniKeyReader())
                {
                    // The OmniKey connect is synchronous, so the status can be shown at once.
                    this.UpdateReaderStatus();
                    return;
                }

                // Read last found device.
                string[] parts;
                try
                {
                    // Splits at the first colon only: "COM3:19200" gives port "COM3" and speed
                    // 19200. A missing value, a value without a colon or a non-numeric speed
                    // throws, and the catch starts a search with no saved device.
                    parts = RegistryHelper.GetValue(MainForm.RegisterNameLatestDevice).ToString().Split(":".ToCharArray(), 2);
                    string p = parts[0];
                    int bps = int.Parse(parts[1]);

                    this.LatestSuccessfulPort = p;
                    this.LatestSuccessfulBaudRate = bps;

                    // Use specific
                    this.GnetPlusReader.AutoStart(this.LatestSuccessfulPort, this.LatestSuccessfulBaudRate);
                }
                catch (Exception)
                {
                    this.GnetPlusReader.AutoStart();
                }
            }
            catch (Exception)
            {
                // Reached if anything before the saved-device step throws, such as the OmniKey
                // connect; a plain GnetPlus search is then started.
                this.GnetPlusReader.AutoStart();
            }
        }

        protected bool SearchOmniKeyReader()
        {
            // Only ReaderConnected counts as success; any other result leaves the reader
            // unassigned and returns false.
            if (this.OmniKeyReader.ConnectReader() == CardMan.ConnectReaderResult.ReaderConnected)
            {
                this.ConnectCardReader(this.OmniKeyReader);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Registers the latest card, reads a card or searches for a reader.
        /// </summary>
        private void RunSmartCommand()
        {
            // Clicking the card picture picks one action: register the latest card if it is still
            // on the reader, otherwise read a card if a reader is connected, otherwise search for
            // readers. Nothing happens during a registration.
            if (RegistrationModeEnum.Off != this.RegistrationMode)
            {
                return;
            }

            // LatestCard alone is not enough; CardReadingManager must still report a card present.
            if (null != this.LatestCard && this.CardReadingManager.HasCard)
            {
                this.RegisterCard();
                return;
            }

            if (this.CardReadingManager.IsReaderConnected())
            {
                this.CardReadingManager.ReadCard();
                return;
            }

            this.SearchReader();
        }

        private void RegisterCard()
        {
            // Checked before taking the lock, so cards read while a dialog sets IgnoreNewCard
            // never start a registration.
            if (this.IgnoreNewCard)
            {
                return;
            }

            lock (this.RegistrationMutex)
            {
                // Checked inside the lock, so two calls racing here cannot both start a
                // registration.
                if (RegistrationModeEnum.Off != this.RegistrationMode)
                {
                    return;
                }

                this.RegistrationMode = RegistrationModeEnum.On;

                this.LabelRegistrationStatus.Text = "";
                // The status panel appears only when this 250 ms timer ticks with registration
                // still on, so a registration that finishes quicker never shows it.
                this.TimerDelayedShowRegistrationControls.Enabled = true;

                // Commands that could change the reader, server, language or login are disabled
                // until StopCardRegistration enables them again.
                this.ButtonReadFinger.Visible = false;
                this.MenuFileLogOut.Enabled = false;
                this.MenuReaderFindAutomatic.Enabled = false;
                this.MenuReaderDisconnect.Enabled = false;
                this.MenuSettingsSelectLanguage.Enabled = false;
                this.MenuSettingsSelectServer.Enabled = false;
                this.MenuHelpAbout.Enabled = false;

                // Built inside the lock. A callback from another thread blocks on the same lock
                // until this assignment is done, so its manager check compares against the new
                // instance.
                this.CurrentRegistrationManager = new CardRegistratorManager(this, new ServerData(this.Sis2Service, this.Sis2Credentials, this.ServerManager.SelectedItem.ServerType), this.LatestCard);
            }
        }

        /// <summary>
        /// Stop registration process.
        /// </summary>
        private void OnStopCardRegistration()
        {
            // This runs on the UI thread, which a manager callback holding the lock may be waiting
            // for in Invoke. Then the stop is queued behind that call instead of waiting for the
            // lock, which the callback frees once its call has run.
            if (!System.Threading.Monitor.TryEnter(this.RegistrationMutex))
            {
                this.BeginInvoke(new StopCardRegistrationDelegate(this.OnStopCardRegistration));
                return;
            }

            try
            {
                // Invoke runs StopCardRegistration at once on the UI thread while the lock is held.
                StopCardRegistrationDelegate d = new StopCardRegistrationDelegate(this.StopCardRegistration);
                this.Invoke(d);
            }
            finally
            {
                System.Threading.Monitor.Exit(this.RegistrationMutex);
            }
        }

        /// <summary>
        /// RegisterManager: Set step.
        /// </summary>
        /// <param name="manager"></param>
        /// <param name="step"></param>
        public void OnSetRegistrationStep(CardRegistratorManager manager, int step)
        {
            // Stale managers are ignored. ShowStep runs on the UI thread through Invoke while this
            // thread still holds the lock, which is why UI-thread code only uses TryEnter on it.
            lock (this.RegistrationMutex)
            {
                if (manager != this.CurrentRegistrationManager)
                {
                    return;
                }

                ShowStepDelegate d = new ShowStepDelegate(this.ShowStep);
                this.Invoke(d, new object[] { step });
            }
        }

        /// <summary>
        /// RegisterManager: Regstration done.
        /// </summary>
        /// <param name="manager"></param>
        /// <param name="result"></param>
        public void OnRegisterDone(CardRegistratorManager manager, RegisterResult result, string extraInfo)
        {
            // Like the step callback, this drops stale managers and runs RegisterDone on the UI
            // thread while the calling thread keeps the lock.
            lock (this.RegistrationMutex)
            {
                if (manager != this.CurrentRegistrationManager)
                {
                    return;
                }

                RegisterDoneDelegate registerDoneDelegate = new RegisterDoneDelegate(this.RegisterDone);
                this.Invoke(registerDoneDelegate, new object[] { result, extraInfo });
            }
        }

        /// <summary>
        /// RegisterManager: Login request from user.
        /// </summary>
        /// <param name="server"></param>
        public bool OnLoginRequest(CardRegistratorManager manager, ServerData server)
        {
            // A stale manager gets false. The lock stays held for the whole modal login dialog,
            // and the dialog's result goes back to the manager's thread.
            lock (this.RegistrationMutex)
            {
                if (manager != this.CurrentRegistrationManager)
                {
                    return false;
                }

                LoginRequestDelegate d = new LoginRequestDelegate(this.LoginRequest);
                return (bool)this.Invoke(d, new object[] { server });
            }
        }

        private void ShowStep(int id)
        {
            // id must lie within the bar's range of 0 to 3 set in the designer. The label text
            // comes from "RegisterCardStep" plus the id, so step 2 loads RegisterCardStep2.
            this.ProgressBarRegistrationStatus.Value = id;
            this.LabelRegistrationStatus.Text = StringResources.LoadString("RegisterCardStep" + id.ToString());
        }

        public void RegisterDone(RegisterResult result, string extraInfo)
        {
            this.TimerDelayedShowRegistrationControls.Enabled = false;

            // Copied first, because StopCardRegistration below clears the field.
            bool autoHideAfterSuccessfulRegistration = this.AutoHideAfterSuccessfulRegistration;

            // Write end text last, StopRegistration resets the status.
            this.StopCardRegistration();

            if (result == RegisterResult.Ok)
            {
                if (this.ShowSelectServer)
                {
                    this.SetLabelStatus("RegisterCardDoneWithServer", this.ServerManager.SelectedItem.WebServiceName);
                }
                else
                {
                    this.SetLabelStatus("RegisterCardDone");
                }

                // The done image replaces the card picture, and the balloon names the card from
                // LatestCard before it is cleared below.
                this.PictureBoxCard.Image = this.RegisterDoneBitmap;
                this.ShowCardMessageNotify("NotifyCardRegistratedTitle", "NotifyCardRegistratedMessage", ToolTipIcon.Info);

                // Cleared so that RunSmartCommand does not register the same card again.
                LatestCard = null;

                if (autoHideAfterSuccessfulRegistration)
                {
                    this.Hide();
                }
            }
            else if (RegisterResult.BadImages == result)
            {
                SetLabelStatus("StatusLabelFingerReadingMismatch");
                // A finger mismatch only changes the finger picture and clears the card; the
                // window stays as it is.
                PictureBoxFinger.Image = RegisterDoneBitmap;

                MainNotifyIcon.ShowBalloonTip(5000, StringResources.LoadString("NotifyFingerReadMismatchTitle"), StringResources.LoadString("NotifyFingerReadMismatchMessage"), ToolTipIcon.Error);
                LatestCard = null;
            }
            else if (RegisterResult.Failed == result)
            {
                this.RegistrationMode = RegistrationModeEnum.On; // Make it possible to run dialog

                // While the error is shown, mode is On again, so card events that arrive during
                // the modal dialog are ignored until it closes.
                this.SetLabelStatus("RegisterCardFailed", new string[] { extraInfo });
                if (null != LatestCard)
                {
                    this.ShowCardMessageNotify("NotifyRegistrationFailedTitle", "NotifyRegistrationFailedMessage", ToolTipIcon.Error);
                }

                // Brings the window forward so the modal error opens over a visible owner.
                this.ShowWindow();

                if (HtmlErrorWarning.ContainsHtmlCode(extraInfo)) // HTML from error 500 page is verry long, make the error scroll"
                {
                    // Long HTML error bodies go to a dialog that can show the full text; the
                    // message gets only the server URL.
                    string text = String.Format(StringResources.LoadString("RegisterCardFailedHTML"), ServerManager.SelectedItem.WebServiceUrl);
                    HtmlErrorWarning HtmlErrorWarning = new HtmlErrorWarning(StringResources.LoadString("Error"), text, extraInfo);
                    HtmlErrorWarning.ShowDialog(this);
                }
                else
                {
                    string message = String.Format(StringResources.LoadString("RegisterCardFailed"), extraInfo);
                    MessageBox.Show(this, message, StringResources.LoadString("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                // Restore registration
                this.RegistrationMode = RegistrationModeEnum.Off; // Stop dialog
            }
        }

        /// <summary>
        /// Login requested from register manager.
        /// </summary>
        /// <param name="server"></param>
        private bool LoginRequest(ServerData server)
        {
            // Runs on the UI thread through Invoke from OnLoginRequest. It returns true only when
            // the login dialog closes with OK, and clears CurrentWebLoginForm on both paths.
            if (null != LatestCard)
            {
                this.ShowCardMessageNotify("NotifyLoginRequiredTitle", "NotifyLoginRequiredMessage", ToolTipIcon.Warning);
            }

            WebLogin web = new WebLogin(server);
            this.CurrentWebLoginForm = web;

            this.CheckFocus();

            // Stops the delayed timer and shows the registration panel at once, because the login
            // dialog is already waiting.
            this.TimerDelayedShowRegistrationControls.Enabled = false;
            this.ShowRegistrationControls();
            this.UpdateAccountInfo();

            // A card detected or read during registration closes this dialog through
            // CurrentWebLoginForm, and it then returns something other than OK.
            if (web.ShowDialog(this) == DialogResult.OK)
            {
                this.UpdateAccountInfo();
                this.CurrentWebLoginForm = null;
                return true;
            }

            this.UpdateAccountInfo();
            this.CurrentWebLoginForm = null;
            return false;
        }

        private void TimerDelayedShowRegistrationControles_Tick(object sender, System.EventArgs e)
        {
            // Disabled first so the timer acts only once per registration.
            this.TimerDelayedShowRegistrationControls.Enabled = false;

            // A manager thread can hold the lock while it waits in Invoke for this UI thread.
            // After 3 s the tick gives up without showing the panel, and that Invoke can then
            // proceed.
            if (!System.Threading.Monitor.TryEnter(this.RegistrationMutex, 3000))
            {
                return;
            }

            try
            {
                if (this.RegistrationMode != RegistrationModeEnum.Off) // Registration off?
                {
                    this.ShowRegistrationControls();
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(this.RegistrationMutex);
            }
        }

        private void ShowRegistrationControls()
        {
            this.PanelRegistration.Visible = true;
            this.TimerDelayedShowRegistrationControls.Enabled = false;
        }

        private void StopCardRegistration()
        {
            // Returns every registration field and control to idle. It touches controls, so it
            // runs on the UI thread: directly, through Invoke in OnStopCardRegistration, or from
            // RegisterDone.
            this.RegistrationMode = RegistrationModeEnum.Off;
            this.CurrentRegistrationManager = null;
            this.IgnoreNewCard = false;
            this.AutoHideAfterSuccessfulRegistration = false;
            this.PanelRegistration.Visible = false;
            this.TimerDelayedShowRegistrationControls.Enabled = false;

            this.MenuFileLogOut.Enabled = true;
            this.MenuReaderFindAutomatic.Enabled = true;
            this.MenuReaderDisconnect.Enabled = true;
            this.MenuSettingsSelectLanguage.Enabled = true;
            this.MenuSettingsSelectServer.Enabled = true;
            this.MenuHelpAbout.Enabled = true;

            // This hides ButtonReadFinger and puts the idle image back in the finger picture.
            this.EnableStartFingerReadingButton();
        }

        private void ButtonCancelRegistration_Click(object sender, System.EventArgs e)
        {
            // Goes through OnStopCardRegistration rather than StopCardRegistration, so the stop is
            // ordered with any manager callback holding the lock.
            this.OnStopCardRegistration();
        }

        #endregion

        #region Bitmaps
        private Bitmap CreateCardReaderBitmap(string text, double gamma)
        {
            return this.CreateBitmap(this.OriginalImage, text, gamma);
        }

        private Bitmap CreateFingerReaderBitmap(string text, double gamma)
        {
            return this.CreateBitmap(this.OriginalFingerImage, text, gamma);
        }

        private Bitmap CreateBitmap(Image original, string text, double gamma)
        {
            // 14-point text is used for every card and finger status image.
            return this.CreateBitmap(original, text, 14, gamma);
        }

        private Bitmap CreateBitmap(Image original, string text, int fontsize, double gamma)
        {
            // A grey copy of original, darkened by gamma, with centred red text drawn at alpha
            // 216. The original is never changed.
            Bitmap target = this.ConvertToGrayscale(new Bitmap(original), gamma);

            Font drawFontFinger = new Font("Verdana", fontsize);
            StringFormat drawFormatFinger = new StringFormat();
            drawFormatFinger.Alignment = StringAlignment.Center;
            drawFormatFinger.LineAlignment = StringAlignment.Center;
            SolidBrush drawBrushFinger = new SolidBrush(Color.FromArgb(216, Color.Red));

            Graphics g = Graphics.FromImage(target);
            // Text is centred in a rectangle of the card image's size, even when original is the
            // finger image.
            g.DrawString(text, drawFontFinger, drawBrushFinger, new RectangleF(0, 0, this.ImageWidth, this.ImageHeight), drawFormatFinger);
            g.Dispose();

            return target;
        }



        private Bitmap DrawTextOnImage(Image original, string text, int fontsize, Color color)
        {
            // Uses a fixed gray factor of 0.75 and centres the bold Webdings text within target's
            // own size, unlike CreateBitmap.
            Bitmap target = this.ConvertToGrayscale(new Bitmap(original), 0.75);

            Font drawFontFinger = new Font("Webdings", fontsize, FontStyle.Bold);
            StringFormat drawFormatFinger = new StringFormat();
            drawFormatFinger.Alignment = StringAlignment.Center;
            drawFormatFinger.LineAlignment = StringAlignment.Center;
            SolidBrush drawBrushFinger = new SolidBrush(Color.FromArgb(216, color));

            Graphics g = Graphics.FromImage(target);
            g.DrawString(text, drawFontFinger, drawBrushFinger, new RectangleF(0, 0, target.Width, target.Height), drawFormatFinger);
            g.Dispose();

            return target;
        }

        protected Bitmap NoReaderBitmap
        {
            get
            {
                if (null != this._NoReaderBitmap)
                {
                    return this._NoReaderBitmap;
                }

                // Built once. ClearImageCache nulls it so the next read draws it again.
                this._NoReaderBitmap = this.CreateCardReaderBitmap(StringResources.GetString("ImageConnectReader"), MainForm.GammaNotConnected);
                return this._NoReaderBitmap;
            }
        }

        protected Bitmap WaitForSearchBitmap
        {
            get
            {
                if (null != this._WaitForSearchBitmap)
                {
                    return this._WaitForSearchBitmap;
                }

                // Uses the same darker gamma as the no-reader image, and ClearImageCache does not
                // reset it.
                this._WaitForSearchBitmap = this.CreateCardReaderBitmap(StringResources.GetString("ImageWait"), MainForm.GammaNotConnected);
                return this._WaitForSearchBitmap;
            }
        }

        protected Bitmap NoCardBitmap
        {
            get
            {
                if (null != this._NoCardBitmap)
                {
                    return this._NoCardBitmap;
                }

                // Uses the lighter waiting gamma, shown whenever a card reader is connected but no
                // card is present.
                this._NoCardBitmap = this.CreateCardReaderBitmap(StringResources.GetString("ImagePutCardOnReader"), MainForm.GammaWaiting);
                return this._NoCardBitmap;
            }
        }

        protected Bitmap PutFingerBitmap
        {
            get
            {
                if (null != _PutFingerBitmap)
                {
                    return _PutFingerBitmap;
                }

                // The finger images are built from OriginalFingerImage, and ClearImageCache leaves
                // them cached.
                _PutFingerBitmap = this.CreateFingerReaderBitmap(StringResources.GetString("FingerReaderPutFinger"), MainForm.GammaWaiting);
                return _PutFingerBitmap;
            }
        }

        protected Bitmap PutFingerAgainBitmap
        {
            get
            {
                if (null != _PutFingerAgainBitmap)
                {
                    return _PutFingerAgainBitmap;
                }

                _PutFingerAgainBitmap = this.CreateFingerReaderBitmap(StringResources.GetString("FingerReaderPutFingerAgain"), MainForm.GammaWaiting);
                return _PutFingerAgainBitmap;
            }
        }

        protected Bitmap FingerReaderIdleBitmap
        {
            get
            {
                if (null != _FingerReaderIdleBitmap)
                {
                    return _FingerReaderIdleBitmap;
                }

                // Empty text, so this is just the darkened finger image.
                _FingerReaderIdleBitmap = this.CreateFingerReaderBitmap("", MainForm.GammaWaiting);

                return _FingerReaderIdleBitmap;
            }
        }

        protected Bitmap ReadingBitmap
        {
            get
            {
                if (null != this._ReadingBitmap)
                {
                    return this._ReadingBitmap;
                }

                // A plain grey copy at half brightness. GetReadingBitmap paints the read part of
                // the colour original over it.
                this._ReadingBitmap = this.ConvertToGrayscale(new Bitmap(this.OriginalImage), 0.50);

                return this._ReadingBitmap;
            }
        }

        protected Bitmap RegisterDoneBitmap
        {
            get
            {
                if (null != this._RegisterDoneBitmap)
                {
                    return this._RegisterDoneBitmap;
                }

                // Keeps the colour original and writes 7-point bold black text in the bottom
                // quarter. For an image 156 pixels high the text box starts at 156*3/4-1 = 116 and
                // is 39 pixels tall.
                Font drawFont = new Font("Verdana", 7, FontStyle.Bold);
                StringFormat drawFormat = new StringFormat();
                drawFormat.Alignment = StringAlignment.Center;
                drawFormat.LineAlignment = StringAlignment.Center;
                SolidBrush drawBrush = new SolidBrush(Color.Black);

                Bitmap target = new Bitmap(this.OriginalImage);
                Graphics g = Graphics.FromImage(target);

                g.DrawString(StringResources.GetString("ImageRegisterDone"), drawFont, drawBrush, new RectangleF(0, this.ImageHeight * 3 / 4 - 1, this.ImageWidth, this.ImageHeight / 4), drawFormat);
                g.Dispose();

                this._RegisterDoneBitmap = target;

                return this._RegisterDoneBitmap;
            }
        }

        protected Bitmap GetReadingBitmap(double done)
        {
            // Cached by the exact fraction, so each different blocks-read ratio adds one bitmap
            // until ClearImageCache empties the table.
            if (this.ImageList.ContainsKey(done))
            {
                return (Bitmap)this.ImageList[done];
            }

            // Rows shown in colour, rounded. With an image 156 pixels high and done 0.5, p =
            // (int)(2 + 78 + 0.5) = 80, and the red line covers rows 78 and 79.
            int p = (int)(2 + this.ImageHeight * done + 0.5);
            Rectangle r = new Rectangle(0, 0, this.ImageWidth, p);

            Bitmap target = new Bitmap(this.ReadingBitmap);
            Graphics g = Graphics.FromImage(target);

            // Draws the top p rows of the colour original at the top left of the grey copy, so the
            // colour grows downwards as reading proceeds.
            g.DrawImage(this.OriginalImage, 0, 0, r, System.Drawing.GraphicsUnit.Pixel);
            g.FillRectangle(this.MarkBrush, 0, p - 2, this.ImageWidth, 2);

            g.Dispose();

            this.ImageList.Add(done, target);

            return target;
        }

        /// <summary>
        /// Only the card images and the reading table are dropped; the wait, finger and waiting-box
        /// bitmaps stay cached.
        /// </summary>
        protected void ClearImageCache()
        {
            this._RegisterDoneBitmap = null;
            this._ReadingBitmap = null;
            this._NoReaderBitmap = null;
            this._NoCardBitmap = null;
            this.ImageList.Clear();
        }

        protected Color ThumbnailFingerPrintTopColor
        {
            get
            {
                // An opaque dark blue given as RGB 0x00, 0x33, 0x99.
                return Color.FromArgb(255, 0x00, 0x33, 0x99);
            }
        }

        protected Color ThumbnailFingerPrintTopLineColor
        {
            get
            {
                return SystemColors.ScrollBar;
            }
        }

        /// <summary>
        /// Copies image onto a new bitmap of the same size and adds a one-pixel black frame. Width
        /// and height minus one keep the frame inside, because DrawRectangle covers width plus one
        /// pixels.
        /// </summary>
        public static Bitmap DrawBorder(Image image)
        {
            int h = image.Height;
            int w = image.Width;
            Bitmap newBitmap = new Bitmap(w, h);

            using (Graphics graphics = Graphics.FromImage(newBitmap))
            {
                Brush aBrush = new SolidBrush(Color.Black);

                graphics.DrawImage(image, 0, 0, image.Width, image.Height);
                graphics.DrawRectangle(new Pen(aBrush), 0, 0, w - 1, h - 1);
            }

            return newBitmap;
        }

        #region Static methods
        public static Bitmap ScaleImage(Image image)
        {
            // Parameters go height first and then width; this overload gives 128 by 128.
            return ScaleImage(image, 128, 128);
        }

        public static Bitmap ScaleImage(Image image, int height, int width)
        {
            // Stretches to the exact size without keeping the aspect ratio.
            Bitmap newImage = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(newImage))
            {
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.DrawImage(image, 0, 0, newImage.Width, newImage.Height);
            }

            return newImage;
        }

        public Bitmap CreateCenteredImage(Image image)
        {
            // Fits image into the card image's size.
            return this.CreateCenteredImage(image, this.OriginalImage.Height, this.OriginalImage.Width);
        }

        public Bitmap CreateCenteredImage(Image image, int height, int width)
        {
            // Keeps the aspect ratio and fills the rest with black. For a 200 by 100 image in 95
            // by 158, ratio = min(0.475, 1.58) = 0.475, so it is drawn 95 by 47 at x 0, y
            // (int)(158 - 47.5)/2 = 55.
            Bitmap newImage = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(newImage))
            {
                // Black background.
                graphics.FillRectangle(new SolidBrush(Color.Black), 0, 0, width, height);

                double ratioX = (double)width / (double)image.Width;
                double ratioY = (double)height / (double)image.Height;
                double ratio = Math.Min(ratioX, ratioY);

                int x = (int)(width - image.Width * ratio) / 2;
                int y = (int)(height - image.Height * ratio) / 2;

                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                graphics.DrawImage(image, x, y, (int)(image.Width * ratio), (int)(image.Height * ratio));
            }

            return newImage;
        }
        #endregion

        protected Bitmap WaitOnFingerPrintBoxBitmap
        {
            get
            {
                if (null != _WaitOnFingerPrintBoxBitmap)
                {
                    return _WaitOnFingerPrintBoxBitmap;
                }

                // A solid light-gray square of the thumbnail size, built once.
                Bitmap target = new Bitmap(ThumbnailFingerPrintWidth, ThumbnailFingerPrintHeight);
                Graphics g = Graphics.FromImage(target);
                g.FillRectangle(new SolidBrush(Color.LightGray), 0, 0, ThumbnailFingerPrintWidth, ThumbnailFingerPrintHeight);
                g.Dispose();

                _WaitOnFingerPrintBoxBitmap = target;
                return _WaitOnFingerPrintBoxBitmap;
            }
        }

        /// <summary>
        /// Each pixel becomes a weighted sum of R, G and B scaled by gamma. For example,
        /// (200, 100, 50) with gamma 0.5 gives (60 + 59 + 5.5) * 0.5 = 62.
        /// </summary>
        public Bitmap ConvertToGrayscale(Bitmap source, double gamma)
        {
            Bitmap grayScale = new Bitmap(source.Width, source.Height);

            for (int y = 0; y < grayScale.Height; y++)
            {
                for (int x = 0; x < grayScale.Width; x++)
                {
                    // Reads and writes one pixel at a time, and the result is always opaque
                    // because alpha is not copied.
                    Color pixel = source.GetPixel(x, y);
                    // Color.FromArgb throws for values above 255, which a gamma above 1 can
                    // produce; every caller here passes at most 0.75.
                    int n = (int)(((pixel.R * 0.3) + (pixel.G * 0.59) + (pixel.B * 0.11)) * gamma);
                    grayScale.SetPixel(x, y, Color.FromArgb(n, n, n));
                }
            }

            return grayScale;
        }
        #endregion

        #region Even handler

        /// <summary>
        /// Handler that runs when device nodes have been changed.
        /// </summary>
        /// <remarks></remarks>
        protected void DeviceNodesChanges()
        {
            // Any device-node change within 5 s of a card event is ignored, in either direction of
            // the clock because of Abs.
            if (System.Math.Abs((DateTime.Now - LatestCardDetectedTime).TotalMilliseconds) <= 5000)
            {
                Log.Write(this, "Card recently detected, will not search for devices");
                StoredLogManager.Write("Device nodes changed. Card recently detected, will not search for devices.");
                return;
            }

            // With no reader known, a search starts in 5 s. Otherwise the 15 s pre-start timer
            // runs, and a card detected or read before it fires cancels it.
            if (MainForm.ReaderConnectionStatus.NoReaderConnected == this.LastScanReaderConnectionStatus)
            {
                this.StartAutoSearchIfUserIsRunning();
                return;
            }

            Log.Write(this, "Card not recently detected, will search for devices soon.");
            StoredLogManager.Write("Device nodes changed. Card not recently detected, will search for devices soon.");
            this.TimerPreStartAutoSearch.Enabled = true;
        }

        /// <summary>
        /// Called when a device has been removed.
        /// </summary>
        /// <param name="type"></param>
        private void UnknownDeviceRemoved(int type)
        {
        }

        /// <summary>
        /// Called when a device has arrived.
        /// </summary>
        /// <param name="devicetype"></param>
        private void UnknownDeviceArrived(int devicetype)
        {
        }

        /// <summary>
        /// Search for readers soon, only if the user session is running.
        /// </summary>
        private void StartAutoSearchIfUserIsRunning()
        {
            // Does nothing while the session is locked or disconnected; unlocking calls
            // SearchReader directly instead.
            if (this.UserIsRunning)
            {
                StoredLogManager.Write("Will search for readers soon.");
                this.StartAutoSearch(NewDeviceSearchDelay);
            }
        }

        /// <summary>
        /// Override of WndPro to make sure we get WM_DEVICECHANGE-messages.
        /// </summary>
        /// <param name="m"></param>
        /// <remarks></remarks>
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            // The base handler runs first, so normal processing is unchanged. Any exception in the
            // checks below is swallowed.
            base.WndProc(ref m);

            try
            {
                if (m.Msg == 1690)
                {
                    ShowWindow();
                }

                if (m.Msg == WM_WTSSESSION_CHANGE)
                {
                    // This process's session id, compared with the session id that the
                    // notification carries in lParam.
                    int osId = System.Diagnostics.Process.GetCurrentProcess().Id;
                    uint dwSessionId = 0;
                    Native.ProcessIdToSessionId((uint)osId, out dwSessionId);

                    uint dwSessionIdActive = (uint)m.LParam.ToInt32();
                    int eventId = m.WParam.ToInt32();

                    // Unnamed events are logged as their hex code.
                    string eventText = eventId.ToString("x");
                    if (WTS_SESSION_LOCK == eventId)
                    {
                        eventText = "locked";
                    }
                    else if (WTS_CONSOLE_DISCONNECT == eventId)
                    {
                        eventText = "disconnected";
                    }
                    else if (WTS_SESSION_UNLOCK == eventId)
                    {
                        eventText = "unlocked";
                    }
                    else if (WTS_CONSOLE_CONNECT == eventId)
                    {
                        eventText = "connected";
                    }

                    // Only events for this process's own session count. Lock and disconnect stop
                    // the readers and pause searching.
                    if (((WTS_CONSOLE_DISCONNECT == eventId) || (WTS_SESSION_LOCK == eventId)) && (dwSessionIdActive == dwSessionId))
                    {
                        StoredLogManager.Write("This session " + eventText + ". Disconnecting readers.");
                        this.UserIsRunning = false;
                        this.DisconnectReader(false);
                    }
                    else if (((WTS_CONSOLE_CONNECT == eventId) || (WTS_SESSION_UNLOCK == eventId)) && (dwSessionIdActive == dwSessionId))
                    {
                        // Resuming searches at once with the silent flag and skips the autosearch
                        // delay.
                        this.UserIsRunning = true;
                        StoredLogManager.Write("This session " + eventText + ". Reconnecting readers.");
                        this.SearchReader(true);
                    }
                }

                if (m.Msg == WM_DEVICECHANGE)
                {
                    Log.Write(this, "Message WM_DEVICECHANGE, wParam: " + m.WParam.ToInt32().ToString("x"));
                    int eventId = m.WParam.ToInt32();
                    switch (eventId)
                    {
                        case DBT_DEVICEARRIVAL:
                            // Offset 4 of the DEV_BROADCAST_HDR that lParam points to is its
                            // device-type field.
                            this.UnknownDeviceArrived(System.Runtime.InteropServices.Marshal.ReadInt32(m.LParam, 4));
                            break;
                        case DBT_DEVNODES_CHANGED: // Device attached/removed
                            {
                                // Device-node changes are the only device event with real
                                // handling; arrival and removal handlers receive the type but do
                                // nothing with it.
                                DeviceNodesChanges();
                                break;
                            }
                        case DBT_DEVICEREMOVECOMPLETE:
                            this.UnknownDeviceRemoved(System.Runtime.InteropServices.Marshal.ReadInt32(m.LParam, 4));
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception)
            { ; }
        }
        #endregion

        /// <summary>
        /// Set label text and status.
        /// </summary>
        /// <param name="p"></param>
        /// <param name="text"></param>
        protected void SetLabelStatus(string resourcename, params object[] p)
        {
            // Formats the localised string with p. A call with only a resource name picks the
            // overload below, so texts with braces are not formatted.
            string text = string.Format(StringResources.LoadString(resourcename), p);
            this.SetLabelTextAndLog(text);
        }

        protected void SetLabelStatus(string resourcename)
        {
            this.SetLabelTextAndLog(StringResources.LoadString(resourcename));
        }

        protected void SetLabelTextAndLog(string text)
        {
            if (null == text)
            {
                text = "";
            }

            // Only the text before the first CR or LF shows in the status strip; for example
            // "Error\r\nDetails" shows "Error". The full text goes to StatusLog.
            StripStatusMainLabel.Text = text.Split("\r\n".ToCharArray(), 2)[0];
            this.StatusLog.Add(new StatusLogItem(text));

            while (StatusLog.Count > MainForm.MaxStatusLogSize)
            {
                StatusLog.RemoveAt(0);
            }
        }

        private void OnPressEscapeKey()
        {
            // Escape hides the window to the tray instead of closing it.
            this.Hide();
        }

        private void ShowWindow()
        {
            // Show, then restore from minimised, then raise and activate, so a hidden or minimised
            // window appears in front.
            this.Show();
            this.WindowState = FormWindowState.Normal;
            SetForegroundWindow(this.Handle);

            this.Activate();
        }

        #region Event Handlers

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Stops the serial reader and writes the Run entry again from the menu state on the
            // way out.
            this.GnetPlusReader.Stop(true);
            this.WriteAutoStartValue();
        }

        private void PictureBoxCard_Click(object sender, System.EventArgs e)
        {
            this.RunSmartCommand();
        }

        private void MainNotifyIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            this.ShowWindow();
        }

        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
        {
            // Escape is consumed here so it never reaches the focused control.
            if (keyData == Keys.Escape)
            {
                this.OnPressEscapeKey();
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void MainForm_Resize(object sender, System.EventArgs e)
        {
            // Minimising hides the window, leaving only the tray icon.
            if (WindowState == FormWindowState.Minimized)
            {
                this.Hide();
            }
        }


        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // This is a forced close from windows
            if (e.CloseReason != CloseReason.UserClosing)
            {
                StoredLogManager.Write("Got request to close by none-user request. Will allow closing. Reason: " + e.CloseReason.ToString());
                // Shutdown, logoff and similar closes must not be cancelled, so closing is allowed
                // and any registration is reset.
                this.AllowClosing = true;
                this.StopCardRegistration();
            }
            // Don't allow red X to close form
            if (!this.AllowClosing)
            {
                // A user close that was not started from an exit menu only hides the window.
                e.Cancel = true;
                this.Hide();
                return;
            }
            else
            {
                try
                {
                    // The session notification is unregistered only on a real close, while the
                    // handle still exists.
                    Native.WTSUnRegisterSessionNotification(this.Handle);
                }
                catch (Exception) { }
            }
        }
        #endregion

        #region Callback methods
        private void CardReadingManager_OnGenericReaderEvent(object sender, System.EventArgs e)
        {
            try
            {
                // Synchronous Invoke. Exceptions, for example when the window handle is not
                // available, are swallowed and the event is lost.
                this.Invoke(new MainForm.EventDelegate(this.GenericReaderEvent), new object[] { sender, e });
            }
            catch (Exception)
            { ; }
        }

        private void GenericReaderEvent(object sender, System.EventArgs e)
        {
            try
            {
                FensaRix.CardReader.CardReading.Event.GenericReaderEvent ev = (FensaRix.CardReader.CardReading.Event.GenericReaderEvent)e;

                if (FensaRix.CardReader.CardReading.Event.GenericReaderEvent.GenericReaderEventType.CardInserted == ev.EventType)
                {
                    if (RegistrationModeEnum.Off != this.RegistrationMode)
                    {
                        return;
                    }

                    // A new card insert brings the window forward if needed, marks it for
                    // auto-hide, and clears the previous card's values.
                    this.CheckFocusAndSetAutoHideAfterRegistration();
                    this.SetLabelStatus("Reading");
                    this.LatestCard = null;
                    this.ClearCardInfo();
                }
                else if (FensaRix.CardReader.CardReading.Event.GenericReaderEvent.GenericReaderEventType.CardDetected == ev.EventType) // Card has been detected by radio detection but not read 
                {
                    // During registration, a new card closes an open login dialog, which cancels
                    // the login; with no dialog open the user is warned that a registration is
                    // running.
                    if (RegistrationModeEnum.Off != this.RegistrationMode)
                    {
                        try
                        {
                            if (null != this.CurrentWebLoginForm)
                            {
                                this.CurrentWebLoginForm.Close();
                            }
                            else
                            {
                                this.CheckFocus();
                                this.ShowCardMessageNotify("NotifyRunningRegistrationTitle", "NotifyRunningRegistrationMessage", ToolTipIcon.Warning);
                            }
                        }
                        catch (Exception)
                        { ; }
                        return;
                    }

                    // The grey reading image shows until ReadStep draws progress over it.
                    this.PictureBoxCard.Image = this.ReadingBitmap;
                    this.SetLabelStatus("Ready");
                    this.ResetCardDetectionTimer();
                    // A card event means the reader works, so the pending delayed reader search is
                    // cancelled.
                    if (TimerPreStartAutoSearch.Enabled)
                    {
                        this.TimerPreStartAutoSearch.Enabled = false;
                        Log.Write(this, "Card detected, will reset search for reader timer.");
                    }
                }
                else if (FensaRix.CardReader.CardReading.Event.GenericReaderEvent.GenericReaderEventType.CardLost == ev.EventType)
                {
                    // The detection time is refreshed even during registration; only the reset of
                    // the picture and status is skipped.
                    this.ResetCardDetectionTimer();
                    if (RegistrationModeEnum.Off != this.RegistrationMode)
                    {
                        return;
                    }

                    // If the status already reads "ReadingCancelled", that text is kept; otherwise
                    // it becomes "NoCard".
                    this.ResetCardReading(this.StripStatusMainLabel.Text == StringResources.LoadString("ReadingCancelled"));
                }
                else if (FensaRix.CardReader.CardReading.Event.GenericReaderEvent.GenericReaderEventType.CardReadDone == ev.EventType)
                {
                    if (RegistrationModeEnum.Off != this.RegistrationMode)
                    {
                        try
                        {
                            if (null != this.CurrentWebLoginForm)
                            {
                                this.CurrentWebLoginForm.Close();
                            }
                            else
                            {
                                this.CheckFocus();
                                this.ShowCardMessageNotify("NotifyRunningRegistrationTitle", "NotifyRunningRegistrationMessage", ToolTipIcon.Warning);
                            }
                        }
                        catch (Exception)
                        { ; }
                        return;
                    }

                    // Completed reads outside registration get the same focus and auto-hide
                    // handling as inserts.
                    this.CheckFocusAndSetAutoHideAfterRegistration();
                }
            }
            catch (Exception)
            { ; }
        }

        private void GnetPlusReader_OnGnetPlusReaderEvent(object sender, System.EventArgs e)
        {
            try
            {
                this.Invoke(new MainForm.EventDelegate(this.GnetPlusReaderEvent), new object[] { sender, e });
            }
            catch (Exception)
            { ; }
        }

        private void GnetPlusReaderEvent(object sender, System.EventArgs e)
        {
            try
            {

                EventReader ev = (EventReader)e;

                if (GnetPlusReaderEventType.ReaderAlive == ev.EventType)
                {
                    this.SetLabelStatus("ReaderTestOk");
                }
                else if (GnetPlusReaderEventType.ReaderAliveTestFailed == ev.EventType)
                {
                    this.SetLabelStatus("ReaderTestFailed");
                }
                else if (GnetPlusReaderEventType.ReaderInfo == ev.EventType)
                {
                    // Removes CR, LF, tab and NUL characters so the version text fits on one
                    // status line.
                    this.SetLabelStatus("ReaderGettingVersionDone", ev.ReaderInfo.Replace("\r", "").Replace("\n", "").Replace("\t", "").Replace("\0", ""));
                }
                else if (GnetPlusReaderEventType.GetReaderInfoFailed == ev.EventType)
                {
                    this.SetLabelStatus("ReaderGettingVersionFailed");
                }
                else if (GnetPlusReaderEventType.KeysDeleted == ev.EventType)
                {
                    this.SetLabelStatus("ClearingKeysDone");
                }
                else if (GnetPlusReaderEventType.KeysDeletedFailed == ev.EventType)
                {
                    this.SetLabelStatus("ClearingKeysFailed");
                }
            }
            catch (Exception)
            { ; }
        }

        private void CardReadingManager_OnCardRead(object sender, System.EventArgs e)
        {
            try
            {
                // Unlike the other reader events, the card read is queued with BeginInvoke, so the
                // reading thread does not wait for the display and registration start.
                this.BeginInvoke(new MainForm.EventDelegate(this.CardRead), new object[] { sender, e });
            }
            catch (Exception)
            { ; }
        }

        /// <summary>
        /// Make sure we have focus and brings us to front.
        /// </summary>
        /// <returns></returns>
        protected bool CheckFocus()
        {
            // Returns true only when it had to show or raise the window. It returns false while
            // dialogs set IgnoreNewCard or when the window is already visible, foreground and not
            // minimised.
            if (this.IgnoreNewCard)
            {
                return false;
            }

            if (this.Visible && MainForm.GetForegroundWindow() == this.Handle && this.WindowState != FormWindowState.Minimized)
            {
                return false; // No need to bring window to front.
            }

            this.ShowWindow();
            return true;
        }

        /// <summary>
        /// Make sure we have focus and if necessary 
        /// make sure we are hidden at successful registration.
        /// </summary>
        private void CheckFocusAndSetAutoHideAfterRegistration()
        {
            // Auto-hide is armed only when the card brought the window forward, so a window the
            // user already had open stays open.
            if (this.CheckFocus())
            {
                this.AutoHideAfterSuccessfulRegistration = true;
            }
        }

        private void CardRead(object sender, System.EventArgs e)
        {
            EventCardRead ev = (EventCardRead)e;
            this.CardRead(ev.Card);
        }

        private void CardRead(ICard card)
        {
            try
            {
                // Timers are reset before the registration check, so even cards read during a
                // registration block device searches.
                this.ResetCardDetectionTimer();

                if (this.TimerPreStartAutoSearch.Enabled)
                {
                    this.TimerPreStartAutoSearch.Enabled = false;
                    Log.Write(this, "Card detected, will reset search for reader timer.");
                }

                if (RegistrationModeEnum.Off != this.RegistrationMode)
                {
                    return;
                }

                this.CheckFocus();
                // Kept for RunSmartCommand and for the balloon texts in ShowCardMessageNotify.
                this.LatestCard = card;
                this.SetLabelStatus("CardRead");

                if (!(card is IevoFingerPrintCard))
                {


                    // Cleared so that a per-type image can be set; the check near the end restores
                    // the original image if none was set.
                    this.PictureBoxCard.Image = null;
                }


                // The smart-card pictures are hidden for every card and only the smart-card branch
                // fills them.
                this.PictureBoxCscsSmartLogo.Visible = false;
                this.PictureBoxCscsSmartHolder.Visible = false;

                if (card is Id06Card)
                {
                    this.ShowLargeControl(ListViewCardPropertiesSelvovan);

                    Id06Card icard = (Id06Card)card;


                    // Values follow the item order set in the constructor. A DateTime.MinValue
                    // expiry shows as blank.
                    this.ShowCardProperties(ListViewCardPropertiesSelvovan, new string[] {
                        icard.CompanyName,
                        icard.OrganisationNumber,
                        icard.GivenName + " " + icard.Surname,
                        icard.PhoneNumber,
                        icard.RelativeName,
                        icard.RelativePhoneNumber,
                        icard.CardNumber,
                        (icard.ExpireDate==DateTime.MinValue?"":icard.ExpireDate.ToShortDateString()),
                        icard.HighVersion + "." + icard.LowVersion
                    });
                }

                else if (card is BnidCard)
                {
                    this.ShowLargeControl(ListViewCardPropertiesBnid);

                    BnidCard c = (BnidCard)card;
                    // Five values for the five Bnid items; there are no phone or relative rows.
                    this.ShowCardProperties(ListViewCardPropertiesBnid, new string[] {
                        c.CompanyName,
                        c.OrganisationNumber,
                        c.GivenName + " " + c.Surname,                        
                        c.CardNumber,
                        (c.ExpireDate==DateTime.MinValue?"":c.ExpireDate.ToShortDateString())
                    });
                }
                else if (card is CscsCard)
                {
                    this.ShowLargeControl(ListViewCardPropertiesCscs);

                    CscsCard c = (CscsCard)card;
                    // The scheme, type and occupation values are shown through ToString as they
                    // are.
                    this.ShowCardProperties(ListViewCardPropertiesCscs, new string[] {
                        c.GivenName + " " + c.Surname,                        
                        c.CardNumber,
                        (c.ExpireDate==DateTime.MinValue?"":c.ExpireDate.ToShortDateString()),
                        c.CscsSchemeID.ToString(),
                        c.CscsCardType.ToString(),
                        c.CscsOccupation1.ToString(),
                        c.CscsOccupation2.ToString(),
                        c.CscsOccupation3.ToString()
                    });
                }
                else if (card is CscsCardSmart)
                {
                    this.ShowLargeControl(ListViewCardPropertiesCscsSmart);

                    CscsCardSmart c = (CscsCardSmart)card;
                    // The name joins title, given name and surname with spaces, so empty parts
                    // leave extra spaces.
                    this.ShowCardProperties(ListViewCardPropertiesCscsSmart, new string[] {
                        c.GetTitle() + " " + c.GetGivenName() + " " + c.GetSurName(),
                        c.GetCscsNumber(), 
                        c.ExpireDateString,
                        c.GetCardColour(),
                        c.GetFoil(),
                        c.GetSchemeName(),
                        c.GetCardType()
                    });

                    PictureBoxCscsSmartLogo.Image = c.LogoImage;
                    Image personImage = c.PersonImage;
                    if (null == personImage)
                    {
                        // Without a holder photo, the default card image is shown in both places.
                        personImage = this.OriginalImage;
                    }
                    this.PictureBoxCscsSmartHolder.Image = personImage;

                    // The photo, letterboxed on black to the card image's size, replaces the card
                    // picture.
                    this.PictureBoxCard.Image = this.CreateCenteredImage(personImage);
                }
                else if (card is TemporaryCard)
                {
                    this.ShowLargeControl(ListViewCardPropertiesTemporary);

                    TemporaryCard c = card as TemporaryCard;
                    // The expiry is formatted without the MinValue check used for other card
                    // types.
                    this.ShowCardProperties(ListViewCardPropertiesTemporary, new string[] {
                        c.CardNumber, 
                        c.ExpireDate.ToShortDateString()
                    });
                }
                else if (card is IpafCard)
                {
                    this.ShowLargeControl(ListViewCardPropertiesIpaf);

                    IpafCard c = card as IpafCard;
                    // The name and expiry come from the card's person and status objects.
                    this.ShowCardProperties(ListViewCardPropertiesIpaf, new string[] {
                        c.PersonObject.Forenames + " " + c.PersonObject.Surnames,
                        c.CardStatus.ValidUntilDate.ToShortDateString()
                    });
                }
                else if (card is ValttiCard)
                {
                    this.ShowLargeControl(ListViewCardPropertiesValtti);

                    // The value is a fixed text; no card data is shown.
                    this.ShowCardProperties(ListViewCardPropertiesValtti, new string[] {
                       "Valtti"
                    });
                }
                else if (card is UnknownCard)
                {
                    this.ShowLargeControl(ListViewCardPropertiesUnknown);

                    this.ShowCardProperties(ListViewCardPropertiesUnknown, new string[] {
                       StringResources.LoadString("UnknownCardType")
                    });
                }
                else if (card is IevoFingerPrintCard)
                {
                    // A fingerprint card only resets the finger picture; the detail view and card
                    // picture stay as they were.
                    this.PictureBoxFinger.Image = this.FingerReaderIdleBitmap;
                }
                else
                {
                    // Any other card type shows the empty default view.
                    this.ShowLargeControl(ListViewCardPropertiesDefault);
                }

                // Restores the default card image when no branch set one.
                if (!(card is IevoFingerPrintCard) && null == this.PictureBoxCard.Image)
                {
                    this.PictureBoxCard.Image = this.OriginalImage;
                }

                // Every handled card tries to register. RegisterCard returns at once while
                // IgnoreNewCard is set or a registration is already on.
                this.RegisterCard();
            }
            catch (Exception)
            { ; }
        }

        private void ShowCardProperties(ListView list, string[] values)
        {
            // Extra values or extra items are ignored. The value column is added the first time
            // and updated after that.
            for (int n = 0; n < values.Length && n < list.Items.Count; n++)
            {
                ListViewItem item = list.Items[n];
                if (item.SubItems.Count < 2)
                {
                    item.SubItems.Add(values[n]);
                }
                else
                {
                    item.SubItems[1].Text = values[n];
                }
            }
        }

        private void ClearCardInfo()
        {
            // Blanks the value column but keeps the rows and labels; PictureBoxFingerPrint is not
            // a ListView and is left alone.
            foreach (Control control in LargeControls)
            {
                if (control is ListView)
                {
                    ListView list = (ListView)control;
                    for (int n = 0; n < list.Items.Count; n++)
                    {
                        ListViewItem item = list.Items[n];
                        if (item.SubItems.Count >= 2)
                        {
                            item.SubItems[1].Text = "";
                        }
                    }
                }
            }

            this.PictureBoxCscsSmartLogo.Visible = false;
            this.PictureBoxCscsSmartHolder.Visible = false;
        }

        #region GnetPlus Start reader callback
        private void GnetPluseader_OnGnetPlusComEvent(object sender, System.EventArgs e)
        {
            try
            {
                // Synchronous, so the next COM event waits until this one is shown.
                this.Invoke(new MainForm.EventDelegate(this.OnComEvent), new object[] { sender, e });
            }
            catch (Exception)
            { ; }
        }

        private void OnComEvent(object sender, System.EventArgs e)
        {
            try
            {
                EventComPort ev = (EventComPort)e;

                // Port open results only change the status text.
                if (GnetPlusComPortEventType.OpenOk == ev.Type)
                {
                    this.SetLabelStatus("ReadOpenOk", ev.ComPort, ev.Speed);
                }
                else if (GnetPlusComPortEventType.OpenFailed == ev.Type)
                {
                    this.SetLabelStatus("ReadOpenFailed", ev.ComPort, ev.Speed);
                }
                else if (GnetPlusComPortEventType.ReaderFound == ev.Type) // Reader has been found, connect device
                {
                    // The reader is connected, and its port and speed kept, before
                    // UpdateReaderStatus, because that method decides the status from
                    // CardReadingManager.IsReaderConnected and shows the port and speed.
                    this.LatestSuccessfulBaudRate = ev.Speed;
                    this.LatestSuccessfulPort = ev.ComPort;
                    this.ConnectCardReader(this.GnetPlusReader);
                    this.UpdateReaderStatus();

                    // Saved as "port:speed", the format that SearchReader splits on the next
                    // search.
                    RegistryHelper.SetValue(MainForm.RegisterNameLatestDevice, ev.ComPort + ":" + ev.Speed);
                }
                else if (GnetPlusComPortEventType.PortClosed == ev.Type || GnetPlusComPortEventType.ReaderDisconnected == ev.Type)
                {
                    this.SetLabelStatus("ComClosed", ev.ComPort, ev.Speed);
                    // Only ReaderDisconnected is passed on as a real disconnection. A plain PortClosed
                    // event closes the port with the flag false.
                    bool readerDisconnected = (ev.Type == GnetPlusComPortEventType.ReaderDisconnected);
                    // DisconnectReader always stops both readers and resets the view.
                    this.DisconnectReader(readerDisconnected);
                }
                else if (GnetPlusComPortEventType.NoReaderFound == ev.Type) // Report is generated through AutoStart() and must be updated
                {
                    // No reader is connected at this point, so UpdateReaderStatus reports
                    // NoReaderConnected and shows its balloon if the status changed.
                    this.UpdateReaderStatus();
                }

            }
            catch (Exception)
            { ; }
        }
        #endregion

        /// <summary>
        /// Disconnects the reader.
        /// </summary>
        private void DisconnectReader(bool readerDisconnected)
        {
            FensaRix.CardReader.CardReading.Log.Log.Write(this, "Disconnecting reader.");

            // Pending autosearch is cancelled first, so a queued tick does not reconnect right
            // after the disconnect.
            this.StopAutoSearch();
            this.ShowLargeControl(ListViewCardPropertiesDefault);

            // The manager loses its reader before both readers are stopped.
            this.CardReadingManager.Reader = null;

            this.GnetPlusReader.Stop(true);
            this.OmniKeyReader.ReleaseReader();

            this.ButtonReadFinger.Visible = false;

            // No reader is connected now, so this shows the no-reader image.
            this.UpdateLeftPanel();

            // Update toolstrip
            this.MenuReaderFindAutomatic.Enabled = true;
            // The search command stays available and the GnetPlus-only commands are disabled.
            this.MenuReaderTest.Enabled = this.MenuReaderVersion.Enabled = this.MenuReaderDeleteKeys.Enabled = false;

            this.SetNotifyIcon(NotifyIconType.Disconnected);
        }

        /// <summary>
        /// Connects the card reader to the reading manager.
        /// </summary>
        /// <param name="reader"></param>
        private void ConnectCardReader(IReader reader)
        {
            // A null reader is accepted and detaches the manager; only a non-null one is logged.
            if (reader != null)
            {

                StoredLogManager.Write("Card reader connected: " + reader.GetType().ToString());
            }

            this.CardReadingManager.Reader = reader;
        }

        private void CardReadingManager_OnReadError(object sender, System.EventArgs e)
        {
            // Synchronous Invoke to the UI thread, with no surrounding catch.
            this.Invoke(new MainForm.EventDelegate(this.OnReadError), new object[] { sender, e });
        }

        private void OnReadError(object sender, System.EventArgs e)
        {
            try
            {
                EventReadError ev = (EventReadError)e;

                // Each read error maps to one status text. A missing card resets the picture and
                // shows "ReadingCancelled".
                if (ReadError.ErrorUnknownCard == ev.Error)
                {
                    this.SetLabelStatus("UnknownCardType");
                }
                else if (ReadError.ErrorNoCard == ev.Error)
                {

                    this.ResetCardReading(true);
                }
                else if (ReadError.ErrorTimeOut == ev.Error)
                {
                    this.SetLabelStatus("ErrorTimeOut");
                }
                else if (ReadError.ErrorBadKeys == ev.Error)
                {
                    this.SetLabelStatus("ErrorBadKey");
                }
                else if (ReadError.ErrorUnknown == ev.Error)
                {
                    this.SetLabelStatus("ErrorUnknown");
                }
            }
            catch (Exception)
            { ; }
        }

        private void CardReadingManager_OnReadStep(object sender, System.EventArgs e)
        {
            try
            {
                // Read steps are not shown during registration; the check runs before marshalling.
                if (RegistrationModeEnum.Off != this.RegistrationMode)
                {
                    return;
                }

                this.Invoke(new MainForm.ReadStepDelegate(this.ReadStep), new object[] { (EventReadStep2)e });
            }
            catch (Exception)
            { ; }
        }

        private void ReadStep(EventReadStep2 stepinfo)
        {
            // Zero blocks to read would divide by zero, so nothing is drawn. 1.0 forces
            // floating-point division: 3 of 8 blocks gives 0.375.
            if (0 == stepinfo.BlocksToRead)
            {
                return;
            }

            this.PictureBoxCard.Image = GetReadingBitmap(1.0 * stepinfo.BlocksRead / stepinfo.BlocksToRead);
        }
        #endregion

        #region Menu events

        private void MenuFileLogOut_Click(object sender, EventArgs e)
        {
            try
            {
                StoredLogManager.Write("User selected to sign out.");

                // Blanks both the user name and the password in one statement; exceptions are
                // swallowed so the status below still updates.
                this.Sis2Credentials.UserName = this.Sis2Credentials.Password = "";
            }
            catch (Exception) { }

            this.SetLabelStatus("FormMainStatusLoggedOut");
            this.UpdateAccountInfo();
        }

        private void MenuFileExit_Click(object sender, System.EventArgs e)
        {
            StoredLogManager.Write("User selected to exit.");
            // AllowClosing must be set before Close, or FormClosing cancels the close and hides
            // the form.
            this.AllowClosing = true;
            this.StopCardRegistration();
            this.Close();
        }

        private void MenuReaderFindAutomatic_Click(object sender, System.EventArgs e)
        {
            // Resetting to Unknown makes the result count as a change, so a minimised window still
            // gets a balloon tip.
            this.LastScanReaderConnectionStatus = MainForm.ReaderConnectionStatus.Unknown;
            StoredLogManager.Write("User selected to search readers from menu.");
            this.SearchReader();
        }

        private void MenuReaderDisconnect_Click(object sender, System.EventArgs e)
        {
            StoredLogManager.Write("User selected to disconnect readers from menu.");
            // A menu disconnect passes true; autosearch is not restarted afterwards.
            this.DisconnectReader(true);
        }

        private void MenuReaderTest_Click(object sender, System.EventArgs e)
        {
            // Tests only GnetPlusReader. The outcome is shown by GnetPlusReaderEvent's ReaderAlive
            // and ReaderAliveTestFailed branches.
            this.GnetPlusReader.TestReader(false);
        }

        private void MenuUpdateReader_Click(object sender, EventArgs e)
        {
            string installPath = "";
            try
            {
                // Turns the assembly's CodeBase URI into a file path and unescapes it, so %20
                // becomes a space.
                System.UriBuilder uri = new System.UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
                installPath = System.Uri.UnescapeDataString(uri.Path);
                installPath = Path.GetDirectoryName(installPath);
                installPath += @"\InfobricReaderUpdater.exe";
                // Quotes the path so that folders with spaces survive Process.Start.
                installPath = "\"" + installPath + "\"";
                System.Diagnostics.Process.Start(installPath);
            }
            catch (System.Exception ex)
            {
                // Any start failure shows its message together with the path that was tried.
                System.Windows.Forms.MessageBox.Show(ex.Message + " " + installPath);
            }


        }

        private void MenuReaderVersion_Click(object sender, System.EventArgs e)
        {
            this.SetLabelStatus("ReaderGettingVersion");
            // Asks GnetPlusReader for its version. GnetPlusReaderEvent handles the ReaderInfo and
            // GetReaderInfoFailed events.
            this.GnetPlusReader.RequestReaderInfo();
        }

        private void MenuReaderDeleteKeys_Click(object sender, System.EventArgs e)
        {
            this.SetLabelStatus("ClearingKeysRunning");

            // Key deletion is reported through GnetPlusReaderEvent's KeysDeleted and
            // KeysDeletedFailed branches.
            this.GnetPlusReader.ClearReaderKeys();
        }

        private void MenuSettingsStartAtLogin_Click(object sender, EventArgs e)
        {
            this.MenuSettingsStartAtLogin.Checked = !this.MenuSettingsStartAtLogin.Checked;
            // Stores "1" or "0", which ReadSettings compares with "0".
            RegistryHelper.SetValue(RegisterNameAutoStart, this.MenuSettingsStartAtLogin.Checked ? "1" : "0");
            this.WriteAutoStartValue();
        }

        private void MenuHelpAbout_Click(object sender, System.EventArgs e)
        {
            // Cards read while the dialog is open are shown but neither registered nor allowed to
            // move the window.
            this.IgnoreNewCard = true;
            About af = new About(this);
            af.ShowDialog(this);
            this.IgnoreNewCard = false;
        }

        private void MenuSettingsSelectServer_Click(object sender, EventArgs e)
        {
            this.IgnoreNewCard = true;
            WebServiceSelector form = new WebServiceSelector(this.ServerManager);
            form.ShowDialog(this);
            // The new selection is applied to the service proxy only when its URL passes the
            // validity check; otherwise the old URL stays in use.
            if (WebServiceSelector.CheckUrlValidity(this.ServerManager.SelectedItem.WebServiceUrl))
            {
                this.UpdateWebServicesSettings();
            }
            this.IgnoreNewCard = false;
        }

        private void MenuSettingsEnableCSCSSupport_Click(object sender, EventArgs e)
        {
            // Flips the manager's current setting and saves the menu's checked state as "True" or
            // "False", which ReadSettings reads back with TryParse.
            this.EnableCscs(!CardReadingManager.EnableCscsSupport);
            RegistryHelper.SetValue(MainForm.RegisterNameEnableCscsSupportByDefault, this.MenuSettingsEnableCSCSSupport.Checked.ToString());
        }

        #endregion

        private void StatusStripMain_DoubleClick(object sender, EventArgs e)
        {
            // Shows a copy of the log at this moment in a window that is not modal.
            StatusLog f = new StatusLog((StatusLogItem[])this.StatusLog.ToArray(typeof(StatusLogItem)));
            f.Show();
        }
        #region Autosearch

        /// <summary>
        /// Wait for a short period of time and then search for readers.
        /// </summary>
        private void StartAutoSearch(int waittime)
        {
            // Disconnects, shows the wait image, stops any GnetPlus search and clears the status,
            // then restarts the timer. Disabling before setting Interval restarts the countdown: a
            // call during a pending 10 s wait with 5000 fires 5 s from now.
            this.DisconnectReader(false);
            this.SetLeftPanelToWaitMode();
            this.GnetPlusReader.StopSearch();
            this.SetLabelStatus("");

            this.TimerAutoSearch.Enabled = false;
            this.TimerAutoSearch.Interval = waittime;
            this.TimerAutoSearch.Enabled = true;
            Log.Write(this, "Starting autosearch in " + waittime.ToString() + " milliseconds...");
        }

        /// <summary>
        /// Stop search for readers.
        /// </summary>
        private void StopAutoSearch()
        {
            // Acts only while the timer is running, so repeated calls neither log nor stop the
            // search again.
            if (TimerAutoSearch.Enabled)
            {
                this.GnetPlusReader.StopSearch();
                this.TimerAutoSearch.Enabled = false;
                Log.Write(this, "Autosearch cancelled.");
            }
        }

        /// <summary>
        /// Search for reader after a time out.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TimerAutoSearch_Tick(object sender, System.EventArgs e)
        {
            // Fires once; SearchReader then stops the timer again and runs the search.
            this.GnetPlusReader.StopSearch();
            this.TimerAutoSearch.Enabled = false;
            StoredLogManager.Write("Start search readers after time out.");

            Log.Write(this, "Autosearch started.");
            this.SearchReader();
        }
        #endregion

        public void EnterSuperAdminMode()
        {
            // Makes the key-deletion and server-selection menus visible for the rest of the run.
            this.MenuReaderDeleteKeys.Visible = true;
            this.ShowSelectServer = true;
            this.MenuSettingsSelectServer.Visible = true;
            this.MenuSettingsSelectServerSeparator.Visible = true;
        }

        private void MenuSettingsSelectLanguage_Click(object sender, EventArgs e)
        {
            // Blocks card registration while the language dialog is open.
            this.IgnoreNewCard = true;

            Language lang = new Language(this, Language, false);
            lang.ShowDialog(this);
            this.IgnoreNewCard = false;
        }
        #region Menu events for Tray
        private void ToolStripMenuItemExit_Click(object sender, EventArgs e)
        {
            // The tray exit follows the same order as the menu exit, so FormClosing lets the close
            // through.
            this.AllowClosing = true;
            this.StopCardRegistration();
            this.Close();
        }
        #endregion

        private void MainNotifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {

        }

        #region ShowCardMessageNotify

        /// <summary>
        /// Show notify icon in notify area.
        /// </summary>
        public void ShowCardMessageNotify(string titleStringName, string messageStringName, ToolTipIcon icon)
        {
            // Nothing is shown without a LatestCard. The name part appears only when both given
            // name and surname are present. "[[accountinfo]]" in the message is replaced with the
            // signed-in user or removed.
            if (null != LatestCard)
            {
                try
                {
                    string name = "";
                    if (!string.IsNullOrEmpty(this.LatestCard.GetSurName()) && !string.IsNullOrEmpty(this.LatestCard.GetGivenName()))
                    {
                        name = String.Format(StringResources.LoadString("NotifyCardRegistratedNameFormat"), this.LatestCard.GetGivenName(), this.LatestCard.GetSurName());
                    }

                    String message = String.Format(StringResources.LoadString(messageStringName), this.LatestCard.GetCardNumber(), name);

                    String accountInfo = "";
                    if (!string.IsNullOrEmpty(this.Sis2Credentials.UserName))
                    {
                        accountInfo = string.Format(StringResources.LoadString("NotifyAccountInfo"), this.Sis2Credentials.UserName);
                    }
                    message = message.Replace("[[accountinfo]]", accountInfo);

                    this.MainNotifyIcon.ShowBalloonTip(5000, StringResources.LoadString(titleStringName), message, icon);
                }
                catch (Exception) { ; }
            }
        }
        #endregion

        internal void StopAutoHiding()
        {
            // Auto-hide is kept while a login dialog is open, so a successful registration after
            // login still hides the window.
            if (null == CurrentWebLoginForm) // Stop auto hide if not login
            {
                this.AutoHideAfterSuccessfulRegistration = false;
            }
        }

        private void ListViewCardPropertiesCscs_SelectedIndexChanged(object sender, EventArgs e)
        {
            ;
        }

        private void ButtonReadFinger_Click(object sender, EventArgs e)
        {
        }

        private void ResetCardReading(bool resetWithError)
        {
            // Always resets the card picture as well.
            this.ResetCardReading(resetWithError, true);
        }

        private void ResetCardReading(bool resetWithError, bool setDefaultImage)
        {
            if (setDefaultImage)
            {
                this.PictureBoxCard.Image = this.NoCardBitmap;
            }

            // "NoCard" for a plain reset, "ReadingCancelled" after an error; CardLost later keeps
            // the cancelled text.
            if (!resetWithError)
            {
                this.SetLabelStatus("NoCard");
            }
            else
            {
                this.SetLabelStatus("ReadingCancelled");
            }

            this.EnableStartFingerReadingButton();
        }

        private void EnableStartFingerReadingButton()
        {
            // Hides the finger button and shows the idle finger image.
            this.ButtonReadFinger.Visible = false;
            this.PictureBoxFinger.Image = this.FingerReaderIdleBitmap;
        }

        private void CopyPositionAndSize(Control target, Control original)
        {
            // Copies left, top, height and width, used once in the constructor to stack every
            // large control on the Selvovan list.
            target.Left = original.Left;
            target.Top = original.Top;
            target.Height = original.Height;
            target.Width = original.Width;
        }

        private void ShowLargeControl(Control control)
        {
            // The smart-card pictures are hidden on every switch; CardRead shows them again only
            // for smart cards.
            this.PictureBoxCscsSmartLogo.Visible = false;
            this.PictureBoxCscsSmartHolder.Visible = false;

            // Exactly one control in LargeControls ends up visible; a control outside the array
            // hides them all.
            foreach (Control c in LargeControls)
            {
                if (c == control)
                {
                    c.Visible = true;
                }
                else
                {
                    c.Visible = false;
                }
            }

            // Only ListViews take focus; the fingerprint picture does not.
            if (control is ListView)
            {
                ((ListView)control).Focus();
            }
        }

        private void FingerReadDoneHideWindowTimer_Tick(object sender, System.EventArgs e)
        {
            this.FingerReadDoneHideWindowTimer.Enabled = false;
            // Moves the window to the bottom of the z-order without moving or resizing it, once,
            // 1.2 s after the timer is enabled.
            NativeWindowsApi.SetWindowPos(this.Handle, NativeWindowsApi.HWND_BOTTOM, 0, 0, 0, 0, SetWindowPosFlags.IgnoreMove | SetWindowPosFlags.IgnoreResize);
        }

        private void TimerPreStartAutoSearch_Tick(object sender, EventArgs e)
        {
            Log.Write(this, "Will disconnected, and search for readers soon.");
            this.TimerPreStartAutoSearch.Enabled = false;
            // Restarts the search only if the session is running; it disconnects first and then
            // waits 5 s.
            this.StartAutoSearchIfUserIsRunning();
        }

        private void ResetCardDetectionTimer()
        {
            // Read by DeviceNodesChanges for its 5 s window.
            LatestCardDetectedTime = DateTime.Now;
        }

        private void ListViewCardPropertiesTemporary_SelectedIndexChanged(object sender, EventArgs e)
        {
            ;
        }
        private void UpdateAccountInfo()
        {
            // Empty when no user is signed in; otherwise the user name fills the localised "signed
            // in as" format.
            if (String.IsNullOrEmpty(Sis2Credentials.UserName))
            {
                ToolStripStatusAccountStatus.Text = "";
                return;
            }

            ToolStripStatusAccountStatus.Text = String.Format(SignedInAs, Sis2Credentials.UserName);
        }

        private void EnableCscs(bool enable)
        {
            // Keeps the menu check and the manager's CSCS flag in step; the registry is written by
            // the menu handler only.
            this.MenuSettingsEnableCSCSSupport.Checked = enable;
            this.CardReadingManager.EnableCscsSupport = enable;
        }
    }
}
