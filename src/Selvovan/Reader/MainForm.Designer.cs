using System.Windows.Forms;

namespace FensaRix.Selvovan.Reader
{
    partial class MainForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        #region Controls

        private PictureBox PictureBoxCard;
        private MenuStrip MenuStripMain;
        private ToolStripMenuItem MenuFile;
        private ToolStripMenuItem MenuFileExit;
        private ToolStripMenuItem MenuReader;
        private ToolStripMenuItem MenuReaderTest;
        private ToolStripMenuItem MenuReaderVersion;
        private ToolStripMenuItem MenuReaderDeleteKeys;
        private ToolStripMenuItem MenuReaderFindAutomatic;
        private NotifyIcon MainNotifyIcon;
        private ToolStripMenuItem MenuReaderDisconnect;
        private ToolStripMenuItem MenuSettings;
        private ToolStripMenuItem MenuSettingsStartAtLogin;
        private ToolStripSeparator toolStripMenuItem1;
        private ListView ListViewCardPropertiesSelvovan;
        private ColumnHeader ColumnHeaderType;
        private ColumnHeader ColumnHeaderValue;
        private ToolStripSeparator toolStripMenuItem2;
        private StatusStrip StatusStripMain;
        private ToolStripStatusLabel StripStatusMainLabel;
        private ToolStripMenuItem MenuHelp;
        private ToolStripMenuItem MenuHelpAbout;
        private ToolStripMenuItem MenuFileLogOut;
        private ToolStripSeparator toolStripMenuItem3;
        private System.Windows.Forms.Timer TimerAutoSearch;
        private ToolStripMenuItem MenuSettingsSelectLanguage;
        private ListView ListViewCardPropertiesBnid;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ListView ListViewCardPropertiesDefault;
        private ColumnHeader columnHeader3;
        private ColumnHeader columnHeader4;
        private ContextMenuStrip MenuStripTray;
        private ToolStripMenuItem ToolStripMenuItemExit;
        private ListView ListViewCardPropertiesCscs;
        private ToolStripSeparator toolStripMenuItem4;
        private ToolStripMenuItem MenuSettingsSelectServer;
        private ToolStripSeparator MenuSettingsSelectServerSeparator;
        private Button ButtonCancelRegistration;
        private ProgressBar ProgressBarRegistrationStatus;
        private Label LabelRegistrationStatus;
        private System.Windows.Forms.Timer TimerDelayedShowRegistrationControls;
        private PictureBox LargePictureBox;
        private Panel PanelRegistration;
        private ColumnHeader columnHeader5;
        private ColumnHeader columnHeader6;
        private Panel PanelFingerReading;
        private Button ButtonReadFinger;
        private PictureBox PictureBoxFinger;
        private ListView ListViewCardPropertiesTemporary;
        private ColumnHeader columnHeader8;
        private ColumnHeader columnHeader9;
        private PictureBox PictureBoxFingerPrint;
        private System.Windows.Forms.Timer FingerReadDoneHideWindowTimer;
        private ListView ListViewCardPropertiesCscsSmart;
        private ColumnHeader columnHeader7;
        private ColumnHeader columnHeader10;
        private PictureBox PictureBoxCscsSmartLogo;
        private PictureBox PictureBoxCscsSmartHolder;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Timer TimerPreStartAutoSearch;
        private ListView ListViewCardPropertiesIpaf;
        private ColumnHeader columnHeader11;
        private ColumnHeader columnHeader12;
        private ToolStripStatusLabel ToolStripStatusSpring;
        private ToolStripStatusLabel ToolStripStatusAccountStatus;
        private ToolStripMenuItem MenuUpdateReader;
        private ListView ListViewCardPropertiesValtti;
        private ColumnHeader columnHeader13;
        private ColumnHeader columnHeader14;
        private ListView ListViewCardPropertiesUnknown;
        private ColumnHeader columnHeader15;
        private ColumnHeader columnHeader16;
        private ToolStripMenuItem MenuSettingsEnableCSCSSupport;

        #endregion

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.ListViewGroup listViewGroup1 = new System.Windows.Forms.ListViewGroup("Företag", System.Windows.Forms.HorizontalAlignment.Left);
            System.Windows.Forms.ListViewGroup listViewGroup2 = new System.Windows.Forms.ListViewGroup("Person", System.Windows.Forms.HorizontalAlignment.Left);
            System.Windows.Forms.ListViewGroup listViewGroup3 = new System.Windows.Forms.ListViewGroup("Närmast anhörig", System.Windows.Forms.HorizontalAlignment.Left);
            System.Windows.Forms.ListViewGroup listViewGroup4 = new System.Windows.Forms.ListViewGroup("Kort", System.Windows.Forms.HorizontalAlignment.Left);
            System.Windows.Forms.ListViewItem listViewItem1 = new System.Windows.Forms.ListViewItem("Namn");
            System.Windows.Forms.ListViewItem listViewItem2 = new System.Windows.Forms.ListViewItem("Org.nummer");
            System.Windows.Forms.ListViewItem listViewItem3 = new System.Windows.Forms.ListViewItem("Namn");
            System.Windows.Forms.ListViewItem listViewItem4 = new System.Windows.Forms.ListViewItem("Telefon");
            System.Windows.Forms.ListViewItem listViewItem5 = new System.Windows.Forms.ListViewItem("Namn");
            System.Windows.Forms.ListViewItem listViewItem6 = new System.Windows.Forms.ListViewItem("Telefon");
            System.Windows.Forms.ListViewItem listViewItem7 = new System.Windows.Forms.ListViewItem("Kortnummer");
            System.Windows.Forms.ListViewItem listViewItem8 = new System.Windows.Forms.ListViewItem("Giltighetstid");
            System.Windows.Forms.ListViewItem listViewItem9 = new System.Windows.Forms.ListViewItem("Version");
            System.Windows.Forms.ListViewGroup listViewGroup5 = new System.Windows.Forms.ListViewGroup("Företag", System.Windows.Forms.HorizontalAlignment.Left);
            System.Windows.Forms.ListViewGroup listViewGroup6 = new System.Windows.Forms.ListViewGroup("Person", System.Windows.Forms.HorizontalAlignment.Left);
            System.Windows.Forms.ListViewGroup listViewGroup7 = new System.Windows.Forms.ListViewGroup("Kort", System.Windows.Forms.HorizontalAlignment.Left);
            System.Windows.Forms.ListViewItem listViewItem10 = new System.Windows.Forms.ListViewItem("Namn");
            System.Windows.Forms.ListViewItem listViewItem11 = new System.Windows.Forms.ListViewItem("Org.nummer");
            System.Windows.Forms.ListViewItem listViewItem12 = new System.Windows.Forms.ListViewItem("Namn");
            System.Windows.Forms.ListViewItem listViewItem13 = new System.Windows.Forms.ListViewItem("Kortnummer");
            System.Windows.Forms.ListViewItem listViewItem14 = new System.Windows.Forms.ListViewItem("Giltighetstid");
            System.Windows.Forms.ListViewGroup listViewGroup8 = new System.Windows.Forms.ListViewGroup("Företag", System.Windows.Forms.HorizontalAlignment.Left);
            System.Windows.Forms.ListViewGroup listViewGroup9 = new System.Windows.Forms.ListViewGroup("Person", System.Windows.Forms.HorizontalAlignment.Left);
            System.Windows.Forms.ListViewGroup listViewGroup10 = new System.Windows.Forms.ListViewGroup("Kort", System.Windows.Forms.HorizontalAlignment.Left);
            System.Windows.Forms.ListViewGroup listViewGroup11 = new System.Windows.Forms.ListViewGroup("Person", System.Windows.Forms.HorizontalAlignment.Left);
            System.Windows.Forms.ListViewGroup listViewGroup12 = new System.Windows.Forms.ListViewGroup("Kort", System.Windows.Forms.HorizontalAlignment.Left);
            System.Windows.Forms.ListViewGroup listViewGroup13 = new System.Windows.Forms.ListViewGroup("Cscsdata", System.Windows.Forms.HorizontalAlignment.Left);
            System.Windows.Forms.ListViewItem listViewItem15 = new System.Windows.Forms.ListViewItem("Namn");
            System.Windows.Forms.ListViewItem listViewItem16 = new System.Windows.Forms.ListViewItem("Kortnummer");
            System.Windows.Forms.ListViewItem listViewItem17 = new System.Windows.Forms.ListViewItem("Giltighetstid");
            System.Windows.Forms.ListViewItem listViewItem18 = new System.Windows.Forms.ListViewItem("Scheme ID");
            System.Windows.Forms.ListViewItem listViewItem19 = new System.Windows.Forms.ListViewItem("Card Type");
            System.Windows.Forms.ListViewItem listViewItem20 = new System.Windows.Forms.ListViewItem("Occupation 1");
            System.Windows.Forms.ListViewItem listViewItem21 = new System.Windows.Forms.ListViewItem("Occupation 2");
            System.Windows.Forms.ListViewItem listViewItem22 = new System.Windows.Forms.ListViewItem("Occupation 3");
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            System.Windows.Forms.ListViewGroup listViewGroup14 = new System.Windows.Forms.ListViewGroup("Card", System.Windows.Forms.HorizontalAlignment.Left);
            System.Windows.Forms.ListViewItem listViewItem23 = new System.Windows.Forms.ListViewItem("Kortnummer");
            System.Windows.Forms.ListViewItem listViewItem24 = new System.Windows.Forms.ListViewItem("Giltighetstid");
            System.Windows.Forms.ListViewGroup listViewGroup15 = new System.Windows.Forms.ListViewGroup("Person", System.Windows.Forms.HorizontalAlignment.Left);
            System.Windows.Forms.ListViewGroup listViewGroup16 = new System.Windows.Forms.ListViewGroup("Kort", System.Windows.Forms.HorizontalAlignment.Left);
            System.Windows.Forms.ListViewGroup listViewGroup17 = new System.Windows.Forms.ListViewGroup("Cscsdata", System.Windows.Forms.HorizontalAlignment.Left);
            System.Windows.Forms.ListViewItem listViewItem25 = new System.Windows.Forms.ListViewItem("Namn");
            System.Windows.Forms.ListViewItem listViewItem26 = new System.Windows.Forms.ListViewItem("Kortnummer");
            System.Windows.Forms.ListViewItem listViewItem27 = new System.Windows.Forms.ListViewItem("Giltighetstid");
            System.Windows.Forms.ListViewItem listViewItem28 = new System.Windows.Forms.ListViewItem("Card Colour");
            System.Windows.Forms.ListViewItem listViewItem29 = new System.Windows.Forms.ListViewItem("Foil");
            System.Windows.Forms.ListViewItem listViewItem30 = new System.Windows.Forms.ListViewItem("Scheme ID");
            System.Windows.Forms.ListViewItem listViewItem31 = new System.Windows.Forms.ListViewItem("Card Type");
            System.Windows.Forms.ListViewGroup listViewGroup18 = new System.Windows.Forms.ListViewGroup("Person", System.Windows.Forms.HorizontalAlignment.Left);
            System.Windows.Forms.ListViewGroup listViewGroup19 = new System.Windows.Forms.ListViewGroup("Kort", System.Windows.Forms.HorizontalAlignment.Left);
            System.Windows.Forms.ListViewGroup listViewGroup20 = new System.Windows.Forms.ListViewGroup("Cscsdata", System.Windows.Forms.HorizontalAlignment.Left);
            System.Windows.Forms.ListViewItem listViewItem32 = new System.Windows.Forms.ListViewItem("Namn");
            System.Windows.Forms.ListViewItem listViewItem33 = new System.Windows.Forms.ListViewItem("Giltighetstid");
            System.Windows.Forms.ListViewGroup listViewGroup21 = new System.Windows.Forms.ListViewGroup("Kort", System.Windows.Forms.HorizontalAlignment.Left);
            System.Windows.Forms.ListViewItem listViewItem34 = new System.Windows.Forms.ListViewItem(new string[] {
            "Korttyp",
            "Valtti"}, -1);
            System.Windows.Forms.ListViewGroup listViewGroup22 = new System.Windows.Forms.ListViewGroup("Kort", System.Windows.Forms.HorizontalAlignment.Left);
            System.Windows.Forms.ListViewItem listViewItem35 = new System.Windows.Forms.ListViewItem(new string[] {
            "Korttyp",
            "Valtti"}, -1);
            this.MenuStripMain = new System.Windows.Forms.MenuStrip();
            this.MenuFile = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuFileLogOut = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripSeparator();
            this.MenuFileExit = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuReader = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuReaderFindAutomatic = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuReaderDisconnect = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.MenuReaderTest = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuReaderVersion = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuUpdateReader = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuReaderDeleteKeys = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuSettings = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuSettingsStartAtLogin = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuSettingsEnableCSCSSupport = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem4 = new System.Windows.Forms.ToolStripSeparator();
            this.MenuSettingsSelectServer = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuSettingsSelectServerSeparator = new System.Windows.Forms.ToolStripSeparator();
            this.MenuSettingsSelectLanguage = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuHelp = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuHelpAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.MainNotifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.MenuStripTray = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.ToolStripMenuItemExit = new System.Windows.Forms.ToolStripMenuItem();
            this.ListViewCardPropertiesSelvovan = new System.Windows.Forms.ListView();
            this.ColumnHeaderType = new System.Windows.Forms.ColumnHeader();
            this.ColumnHeaderValue = new System.Windows.Forms.ColumnHeader();
            this.StatusStripMain = new System.Windows.Forms.StatusStrip();
            this.StripStatusMainLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.ToolStripStatusSpring = new System.Windows.Forms.ToolStripStatusLabel();
            this.ToolStripStatusAccountStatus = new System.Windows.Forms.ToolStripStatusLabel();
            this.TimerAutoSearch = new System.Windows.Forms.Timer(this.components);
            this.ListViewCardPropertiesBnid = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.ListViewCardPropertiesDefault = new System.Windows.Forms.ListView();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.ButtonCancelRegistration = new System.Windows.Forms.Button();
            this.ProgressBarRegistrationStatus = new System.Windows.Forms.ProgressBar();
            this.LabelRegistrationStatus = new System.Windows.Forms.Label();
            this.TimerDelayedShowRegistrationControls = new System.Windows.Forms.Timer(this.components);
            this.ListViewCardPropertiesCscs = new System.Windows.Forms.ListView();
            this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
            this.PanelRegistration = new System.Windows.Forms.Panel();
            this.PanelFingerReading = new System.Windows.Forms.Panel();
            this.ButtonReadFinger = new System.Windows.Forms.Button();
            this.PictureBoxFinger = new System.Windows.Forms.PictureBox();
            this.ListViewCardPropertiesTemporary = new System.Windows.Forms.ListView();
            this.columnHeader8 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader9 = new System.Windows.Forms.ColumnHeader();
            this.PictureBoxFingerPrint = new System.Windows.Forms.PictureBox();
            this.LargePictureBox = new System.Windows.Forms.PictureBox();
            this.PictureBoxCard = new System.Windows.Forms.PictureBox();
            this.FingerReadDoneHideWindowTimer = new System.Windows.Forms.Timer(this.components);
            this.ListViewCardPropertiesCscsSmart = new System.Windows.Forms.ListView();
            this.columnHeader7 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader10 = new System.Windows.Forms.ColumnHeader();
            this.PictureBoxCscsSmartLogo = new System.Windows.Forms.PictureBox();
            this.PictureBoxCscsSmartHolder = new System.Windows.Forms.PictureBox();
            this.TimerPreStartAutoSearch = new System.Windows.Forms.Timer(this.components);
            this.ListViewCardPropertiesIpaf = new System.Windows.Forms.ListView();
            this.columnHeader11 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader12 = new System.Windows.Forms.ColumnHeader();
            this.ListViewCardPropertiesValtti = new System.Windows.Forms.ListView();
            this.columnHeader13 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader14 = new System.Windows.Forms.ColumnHeader();
            this.ListViewCardPropertiesUnknown = new System.Windows.Forms.ListView();
            this.columnHeader15 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader16 = new System.Windows.Forms.ColumnHeader();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.MenuStripMain.SuspendLayout();
            this.MenuStripTray.SuspendLayout();
            this.StatusStripMain.SuspendLayout();
            this.PanelRegistration.SuspendLayout();
            this.PanelFingerReading.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.PictureBoxFinger)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.PictureBoxFingerPrint)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LargePictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.PictureBoxCard)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.PictureBoxCscsSmartLogo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.PictureBoxCscsSmartHolder)).BeginInit();
            this.SuspendLayout();
            // 
            // MenuStripMain
            // 
            this.MenuStripMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.MenuFile,
            this.MenuReader,
            this.MenuSettings,
            this.MenuHelp});
            this.MenuStripMain.Location = new System.Drawing.Point(0, 0);
            this.MenuStripMain.Name = "MenuStripMain";
            this.MenuStripMain.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this.MenuStripMain.Size = new System.Drawing.Size(553, 24);
            this.MenuStripMain.TabIndex = 13;
            this.MenuStripMain.Text = "menuStrip1";
            // 
            // MenuFile
            // 
            this.MenuFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.MenuFileLogOut,
            this.toolStripMenuItem3,
            this.MenuFileExit});
            this.MenuFile.Name = "MenuFile";
            this.MenuFile.Size = new System.Drawing.Size(46, 20);
            this.MenuFile.Text = "&Arkiv";
            // 
            // MenuFileLogOut
            // 
            this.MenuFileLogOut.Name = "MenuFileLogOut";
            this.MenuFileLogOut.Size = new System.Drawing.Size(121, 22);
            this.MenuFileLogOut.Text = "&Logga ut";
            this.MenuFileLogOut.ToolTipText = "Logga ut från webbtjänst.";
            this.MenuFileLogOut.Click += new System.EventHandler(this.MenuFileLogOut_Click);
            // 
            // toolStripMenuItem3
            // 
            this.toolStripMenuItem3.Name = "toolStripMenuItem3";
            this.toolStripMenuItem3.Size = new System.Drawing.Size(118, 6);
            // 
            // MenuFileExit
            // 
            this.MenuFileExit.Name = "MenuFileExit";
            this.MenuFileExit.Size = new System.Drawing.Size(121, 22);
            this.MenuFileExit.Text = "&Avsluta";
            this.MenuFileExit.ToolTipText = "Avsluta programmet.";
            this.MenuFileExit.Click += new System.EventHandler(this.MenuFileExit_Click);
            // 
            // MenuReader
            // 
            this.MenuReader.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.MenuReaderFindAutomatic,
            this.MenuReaderDisconnect,
            this.toolStripMenuItem1,
            this.MenuReaderTest,
            this.MenuReaderVersion,
            this.MenuUpdateReader,
            this.MenuReaderDeleteKeys});
            this.MenuReader.Name = "MenuReader";
            this.MenuReader.Size = new System.Drawing.Size(52, 20);
            this.MenuReader.Text = "&Läsare";
            // 
            // MenuReaderFindAutomatic
            // 
            this.MenuReaderFindAutomatic.Name = "MenuReaderFindAutomatic";
            this.MenuReaderFindAutomatic.ShortcutKeys = System.Windows.Forms.Keys.F2;
            this.MenuReaderFindAutomatic.Size = new System.Drawing.Size(226, 22);
            this.MenuReaderFindAutomatic.Text = "Anslut läsare automatiskt";
            this.MenuReaderFindAutomatic.ToolTipText = "Söker efter läsare och ansluter automatiskt.";
            this.MenuReaderFindAutomatic.Click += new System.EventHandler(this.MenuReaderFindAutomatic_Click);
            // 
            // MenuReaderDisconnect
            // 
            this.MenuReaderDisconnect.Name = "MenuReaderDisconnect";
            this.MenuReaderDisconnect.Size = new System.Drawing.Size(226, 22);
            this.MenuReaderDisconnect.Text = "&Koppla ifrån";
            this.MenuReaderDisconnect.ToolTipText = "Kopplar ifrån ansluten läsare.";
            this.MenuReaderDisconnect.Click += new System.EventHandler(this.MenuReaderDisconnect_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(223, 6);
            // 
            // MenuReaderTest
            // 
            this.MenuReaderTest.Enabled = false;
            this.MenuReaderTest.Name = "MenuReaderTest";
            this.MenuReaderTest.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.T)));
            this.MenuReaderTest.Size = new System.Drawing.Size(226, 22);
            this.MenuReaderTest.Text = "&Testa läsare";
            this.MenuReaderTest.ToolTipText = "Testa kommunikationen mot läsaren.";
            this.MenuReaderTest.Click += new System.EventHandler(this.MenuReaderTest_Click);
            // 
            // MenuReaderVersion
            // 
            this.MenuReaderVersion.Enabled = false;
            this.MenuReaderVersion.Name = "MenuReaderVersion";
            this.MenuReaderVersion.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.V)));
            this.MenuReaderVersion.Size = new System.Drawing.Size(226, 22);
            this.MenuReaderVersion.Text = "Kolla &version";
            this.MenuReaderVersion.ToolTipText = "Kontrollera versionsnummer på läsaren.";
            this.MenuReaderVersion.Click += new System.EventHandler(this.MenuReaderVersion_Click);
            // 
            // MenuUpdateReader
            // 
            this.MenuUpdateReader.Name = "MenuUpdateReader";
            this.MenuUpdateReader.Size = new System.Drawing.Size(226, 22);
            this.MenuUpdateReader.Text = "Uppdatera läsare";
            this.MenuUpdateReader.Visible = false;
            this.MenuUpdateReader.Click += new System.EventHandler(this.MenuUpdateReader_Click);
            // 
            // MenuReaderDeleteKeys
            // 
            this.MenuReaderDeleteKeys.Enabled = false;
            this.MenuReaderDeleteKeys.Name = "MenuReaderDeleteKeys";
            this.MenuReaderDeleteKeys.Size = new System.Drawing.Size(226, 22);
            this.MenuReaderDeleteKeys.Text = "Radera &nycklar";
            this.MenuReaderDeleteKeys.ToolTipText = "Raderar säkerhetsnycklar från läsaren.";
            this.MenuReaderDeleteKeys.Visible = false;
            this.MenuReaderDeleteKeys.Click += new System.EventHandler(this.MenuReaderDeleteKeys_Click);
            // 
            // MenuSettings
            // 
            this.MenuSettings.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.MenuSettingsStartAtLogin,
            this.toolStripMenuItem2,
            this.MenuSettingsEnableCSCSSupport,
            this.toolStripMenuItem4,
            this.MenuSettingsSelectServer,
            this.MenuSettingsSelectServerSeparator,
            this.MenuSettingsSelectLanguage});
            this.MenuSettings.Name = "MenuSettings";
            this.MenuSettings.Size = new System.Drawing.Size(84, 20);
            this.MenuSettings.Text = "&Inställningar";
            // 
            // MenuSettingsStartAtLogin
            // 
            this.MenuSettingsStartAtLogin.Checked = true;
            this.MenuSettingsStartAtLogin.CheckState = System.Windows.Forms.CheckState.Checked;
            this.MenuSettingsStartAtLogin.Name = "MenuSettingsStartAtLogin";
            this.MenuSettingsStartAtLogin.Size = new System.Drawing.Size(212, 22);
            this.MenuSettingsStartAtLogin.Text = "&Starta vid inloggning";
            this.MenuSettingsStartAtLogin.ToolTipText = "När detta är aktiverat startar programmet automatiskt när du loggar in.";
            this.MenuSettingsStartAtLogin.Click += new System.EventHandler(this.MenuSettingsStartAtLogin_Click);
            // 
            // MenuSettingsEnableCSCSSupport
            // 
            this.MenuSettingsEnableCSCSSupport.Name = "MenuSettingsEnableCSCSSupport";
            this.MenuSettingsEnableCSCSSupport.Size = new System.Drawing.Size(212, 22);
            this.MenuSettingsEnableCSCSSupport.Text = "Enable CSCS-card support";
            this.MenuSettingsEnableCSCSSupport.Click += new System.EventHandler(this.MenuSettingsEnableCSCSSupport_Click);
            // 
            // toolStripMenuItem4
            // 
            this.toolStripMenuItem4.Name = "toolStripMenuItem4";
            this.toolStripMenuItem4.Size = new System.Drawing.Size(209, 6);
            // 
            // MenuSettingsSelectServer
            // 
            this.MenuSettingsSelectServer.Name = "MenuSettingsSelectServer";
            this.MenuSettingsSelectServer.Size = new System.Drawing.Size(212, 22);
            this.MenuSettingsSelectServer.Text = "Välj server...";
            this.MenuSettingsSelectServer.Visible = false;
            this.MenuSettingsSelectServer.Click += new System.EventHandler(this.MenuSettingsSelectServer_Click);
            // 
            // MenuSettingsSelectServerSeparator
            // 
            this.MenuSettingsSelectServerSeparator.Name = "MenuSettingsSelectServerSeparator";
            this.MenuSettingsSelectServerSeparator.Size = new System.Drawing.Size(209, 6);
            this.MenuSettingsSelectServerSeparator.Visible = false;
            // 
            // MenuSettingsSelectLanguage
            // 
            this.MenuSettingsSelectLanguage.Name = "MenuSettingsSelectLanguage";
            this.MenuSettingsSelectLanguage.Size = new System.Drawing.Size(212, 22);
            this.MenuSettingsSelectLanguage.Text = "Välj språk...";
            this.MenuSettingsSelectLanguage.Click += new System.EventHandler(this.MenuSettingsSelectLanguage_Click);
            // 
            // MenuHelp
            // 
            this.MenuHelp.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.MenuHelpAbout});
            this.MenuHelp.Name = "MenuHelp";
            this.MenuHelp.Size = new System.Drawing.Size(47, 20);
            this.MenuHelp.Text = "&Hjälp";
            // 
            // MenuHelpAbout
            // 
            this.MenuHelpAbout.Name = "MenuHelpAbout";
            this.MenuHelpAbout.ShortcutKeys = System.Windows.Forms.Keys.F1;
            this.MenuHelpAbout.Size = new System.Drawing.Size(122, 22);
            this.MenuHelpAbout.Text = "&Om...";
            this.MenuHelpAbout.ToolTipText = "Visar programinformation.";
            this.MenuHelpAbout.Click += new System.EventHandler(this.MenuHelpAbout_Click);
            // 
            // MainNotifyIcon
            // 
            this.MainNotifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            this.MainNotifyIcon.ContextMenuStrip = this.MenuStripTray;
            this.MainNotifyIcon.Visible = true;
            this.MainNotifyIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(this.MainNotifyIcon_MouseClick);
            this.MainNotifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.MainNotifyIcon_MouseDoubleClick);
            // 
            // MenuStripTray
            // 
            this.MenuStripTray.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ToolStripMenuItemExit});
            this.MenuStripTray.Name = "contextMenuStrip1";
            this.MenuStripTray.Size = new System.Drawing.Size(114, 26);
            // 
            // ToolStripMenuItemExit
            // 
            this.ToolStripMenuItemExit.Name = "ToolStripMenuItemExit";
            this.ToolStripMenuItemExit.Size = new System.Drawing.Size(113, 22);
            this.ToolStripMenuItemExit.Text = "Avsluta";
            this.ToolStripMenuItemExit.Click += new System.EventHandler(this.ToolStripMenuItemExit_Click);
            // 
            // ListViewCardPropertiesSelvovan
            // 
            this.ListViewCardPropertiesSelvovan.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ListViewCardPropertiesSelvovan.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.ColumnHeaderType,
            this.ColumnHeaderValue});
            this.ListViewCardPropertiesSelvovan.FullRowSelect = true;
            listViewGroup1.Header = "Företag";
            listViewGroup1.Name = "ListViewGroupCompany";
            listViewGroup2.Header = "Person";
            listViewGroup2.Name = "LstViewGroupPerson";
            listViewGroup3.Header = "Närmast anhörig";
            listViewGroup3.Name = "ListViewGroupRelative";
            listViewGroup4.Header = "Kort";
            listViewGroup4.Name = "ListViewGroupCardInfo";
            this.ListViewCardPropertiesSelvovan.Groups.AddRange(new System.Windows.Forms.ListViewGroup[] {
            listViewGroup1,
            listViewGroup2,
            listViewGroup3,
            listViewGroup4});
            this.ListViewCardPropertiesSelvovan.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            listViewItem1.Group = listViewGroup1;
            listViewItem2.Group = listViewGroup1;
            listViewItem3.Group = listViewGroup2;
            listViewItem4.Group = listViewGroup2;
            listViewItem5.Group = listViewGroup3;
            listViewItem6.Group = listViewGroup3;
            listViewItem7.Group = listViewGroup4;
            listViewItem8.Group = listViewGroup4;
            listViewItem9.Group = listViewGroup4;
            this.ListViewCardPropertiesSelvovan.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            listViewItem1,
            listViewItem2,
            listViewItem3,
            listViewItem4,
            listViewItem5,
            listViewItem6,
            listViewItem7,
            listViewItem8,
            listViewItem9});
            this.ListViewCardPropertiesSelvovan.Location = new System.Drawing.Point(115, 29);
            this.ListViewCardPropertiesSelvovan.Name = "ListViewCardPropertiesSelvovan";
            this.ListViewCardPropertiesSelvovan.Size = new System.Drawing.Size(426, 420);
            this.ListViewCardPropertiesSelvovan.TabIndex = 14;
            this.ListViewCardPropertiesSelvovan.UseCompatibleStateImageBehavior = false;
            this.ListViewCardPropertiesSelvovan.View = System.Windows.Forms.View.Details;
            // 
            // ColumnHeaderType
            // 
            this.ColumnHeaderType.Text = "Typ";
            this.ColumnHeaderType.Width = 84;
            // 
            // ColumnHeaderValue
            // 
            this.ColumnHeaderValue.Text = "Värde";
            this.ColumnHeaderValue.Width = 250;
            // 
            // StatusStripMain
            // 
            this.StatusStripMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.StripStatusMainLabel,
            this.ToolStripStatusSpring,
            this.ToolStripStatusAccountStatus});
            this.StatusStripMain.Location = new System.Drawing.Point(0, 452);
            this.StatusStripMain.Name = "StatusStripMain";
            this.StatusStripMain.Size = new System.Drawing.Size(553, 22);
            this.StatusStripMain.TabIndex = 15;
            this.StatusStripMain.DoubleClick += new System.EventHandler(this.StatusStripMain_DoubleClick);
            // 
            // StripStatusMainLabel
            // 
            this.StripStatusMainLabel.Name = "StripStatusMainLabel";
            this.StripStatusMainLabel.Size = new System.Drawing.Size(0, 17);
            // 
            // ToolStripStatusSpring
            // 
            this.ToolStripStatusSpring.Name = "ToolStripStatusSpring";
            this.ToolStripStatusSpring.Size = new System.Drawing.Size(538, 17);
            this.ToolStripStatusSpring.Spring = true;
            // 
            // ToolStripStatusAccountStatus
            // 
            this.ToolStripStatusAccountStatus.Name = "ToolStripStatusAccountStatus";
            this.ToolStripStatusAccountStatus.Size = new System.Drawing.Size(0, 17);
            // 
            // TimerAutoSearch
            // 
            this.TimerAutoSearch.Tick += new System.EventHandler(this.TimerAutoSearch_Tick);
            // 
            // ListViewCardPropertiesBnid
            // 
            this.ListViewCardPropertiesBnid.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ListViewCardPropertiesBnid.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2});
            this.ListViewCardPropertiesBnid.FullRowSelect = true;
            listViewGroup5.Header = "Företag";
            listViewGroup5.Name = "ListViewGroupCompany";
            listViewGroup6.Header = "Person";
            listViewGroup6.Name = "LstViewGroupPerson";
            listViewGroup7.Header = "Kort";
            listViewGroup7.Name = "ListViewGroupCardInfo";
            this.ListViewCardPropertiesBnid.Groups.AddRange(new System.Windows.Forms.ListViewGroup[] {
            listViewGroup5,
            listViewGroup6,
            listViewGroup7});
            this.ListViewCardPropertiesBnid.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            listViewItem10.Group = listViewGroup5;
            listViewItem11.Group = listViewGroup5;
            listViewItem12.Group = listViewGroup6;
            listViewItem13.Group = listViewGroup7;
            listViewItem14.Group = listViewGroup7;
            this.ListViewCardPropertiesBnid.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            listViewItem10,
            listViewItem11,
            listViewItem12,
            listViewItem13,
            listViewItem14});
            this.ListViewCardPropertiesBnid.Location = new System.Drawing.Point(243, 0);
            this.ListViewCardPropertiesBnid.Name = "ListViewCardPropertiesBnid";
            this.ListViewCardPropertiesBnid.Size = new System.Drawing.Size(426, 420);
            this.ListViewCardPropertiesBnid.TabIndex = 16;
            this.ListViewCardPropertiesBnid.UseCompatibleStateImageBehavior = false;
            this.ListViewCardPropertiesBnid.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Typ";
            this.columnHeader1.Width = 84;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Värde";
            this.columnHeader2.Width = 250;
            // 
            // ListViewCardPropertiesDefault
            // 
            this.ListViewCardPropertiesDefault.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ListViewCardPropertiesDefault.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader3,
            this.columnHeader4});
            this.ListViewCardPropertiesDefault.FullRowSelect = true;
            listViewGroup8.Header = "Företag";
            listViewGroup8.Name = "ListViewGroupCompany";
            listViewGroup9.Header = "Person";
            listViewGroup9.Name = "LstViewGroupPerson";
            listViewGroup10.Header = "Kort";
            listViewGroup10.Name = "ListViewGroupCardInfo";
            this.ListViewCardPropertiesDefault.Groups.AddRange(new System.Windows.Forms.ListViewGroup[] {
            listViewGroup8,
            listViewGroup9,
            listViewGroup10});
            this.ListViewCardPropertiesDefault.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.ListViewCardPropertiesDefault.Location = new System.Drawing.Point(293, 29);
            this.ListViewCardPropertiesDefault.Name = "ListViewCardPropertiesDefault";
            this.ListViewCardPropertiesDefault.Size = new System.Drawing.Size(426, 420);
            this.ListViewCardPropertiesDefault.TabIndex = 17;
            this.ListViewCardPropertiesDefault.UseCompatibleStateImageBehavior = false;
            this.ListViewCardPropertiesDefault.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Typ";
            this.columnHeader3.Width = 84;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "Värde";
            this.columnHeader4.Width = 250;
            // 
            // ButtonCancelRegistration
            // 
            this.ButtonCancelRegistration.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.ButtonCancelRegistration.Location = new System.Drawing.Point(1, 65);
            this.ButtonCancelRegistration.Name = "ButtonCancelRegistration";
            this.ButtonCancelRegistration.Size = new System.Drawing.Size(95, 23);
            this.ButtonCancelRegistration.TabIndex = 20;
            this.ButtonCancelRegistration.Text = "Avbryt";
            this.ButtonCancelRegistration.Click += new System.EventHandler(this.ButtonCancelRegistration_Click);
            // 
            // ProgressBarRegistrationStatus
            // 
            this.ProgressBarRegistrationStatus.Location = new System.Drawing.Point(1, 44);
            this.ProgressBarRegistrationStatus.Maximum = 3;
            this.ProgressBarRegistrationStatus.Name = "ProgressBarRegistrationStatus";
            this.ProgressBarRegistrationStatus.Size = new System.Drawing.Size(95, 16);
            this.ProgressBarRegistrationStatus.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.ProgressBarRegistrationStatus.TabIndex = 19;
            // 
            // LabelRegistrationStatus
            // 
            this.LabelRegistrationStatus.Location = new System.Drawing.Point(0, 0);
            this.LabelRegistrationStatus.Name = "LabelRegistrationStatus";
            this.LabelRegistrationStatus.Size = new System.Drawing.Size(97, 41);
            this.LabelRegistrationStatus.TabIndex = 18;
            this.LabelRegistrationStatus.Text = "Status";
            this.LabelRegistrationStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // TimerDelayedShowRegistrationControls
            // 
            this.TimerDelayedShowRegistrationControls.Interval = 250;
            this.TimerDelayedShowRegistrationControls.Tick += new System.EventHandler(this.TimerDelayedShowRegistrationControles_Tick);
            // 
            // ListViewCardPropertiesCscs
            // 
            this.ListViewCardPropertiesCscs.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ListViewCardPropertiesCscs.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader5,
            this.columnHeader6});
            this.ListViewCardPropertiesCscs.FullRowSelect = true;
            listViewGroup11.Header = "Person";
            listViewGroup11.Name = "LstViewGroupPerson";
            listViewGroup12.Header = "Kort";
            listViewGroup12.Name = "ListViewGroupCardInfo";
            listViewGroup13.Header = "Cscsdata";
            listViewGroup13.Name = "listViewGroupCscs";
            this.ListViewCardPropertiesCscs.Groups.AddRange(new System.Windows.Forms.ListViewGroup[] {
            listViewGroup11,
            listViewGroup12,
            listViewGroup13});
            this.ListViewCardPropertiesCscs.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            listViewItem15.Group = listViewGroup11;
            listViewItem16.Group = listViewGroup12;
            listViewItem17.Group = listViewGroup12;
            listViewItem18.Group = listViewGroup13;
            listViewItem19.Group = listViewGroup13;
            listViewItem20.Group = listViewGroup13;
            listViewItem21.Group = listViewGroup13;
            listViewItem22.Group = listViewGroup13;
            this.ListViewCardPropertiesCscs.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            listViewItem15,
            listViewItem16,
            listViewItem17,
            listViewItem18,
            listViewItem19,
            listViewItem20,
            listViewItem21,
            listViewItem22});
            this.ListViewCardPropertiesCscs.Location = new System.Drawing.Point(278, -3);
            this.ListViewCardPropertiesCscs.Name = "ListViewCardPropertiesCscs";
            this.ListViewCardPropertiesCscs.Size = new System.Drawing.Size(426, 420);
            this.ListViewCardPropertiesCscs.TabIndex = 21;
            this.ListViewCardPropertiesCscs.UseCompatibleStateImageBehavior = false;
            this.ListViewCardPropertiesCscs.View = System.Windows.Forms.View.Details;
            this.ListViewCardPropertiesCscs.SelectedIndexChanged += new System.EventHandler(this.ListViewCardPropertiesCscs_SelectedIndexChanged);
            // 
            // columnHeader5
            // 
            this.columnHeader5.Text = "Typ";
            this.columnHeader5.Width = 84;
            // 
            // columnHeader6
            // 
            this.columnHeader6.Text = "Värde";
            this.columnHeader6.Width = 250;
            // 
            // PanelRegistration
            // 
            this.PanelRegistration.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.PanelRegistration.Controls.Add(this.LabelRegistrationStatus);
            this.PanelRegistration.Controls.Add(this.ProgressBarRegistrationStatus);
            this.PanelRegistration.Controls.Add(this.ButtonCancelRegistration);
            this.PanelRegistration.Location = new System.Drawing.Point(12, 357);
            this.PanelRegistration.Name = "PanelRegistration";
            this.PanelRegistration.Size = new System.Drawing.Size(97, 91);
            this.PanelRegistration.TabIndex = 24;
            this.PanelRegistration.Visible = false;
            // 
            // PanelFingerReading
            // 
            this.PanelFingerReading.BackColor = System.Drawing.SystemColors.Control;
            this.PanelFingerReading.Controls.Add(this.ButtonReadFinger);
            this.PanelFingerReading.Controls.Add(this.PictureBoxFinger);
            this.PanelFingerReading.Location = new System.Drawing.Point(14, 193);
            this.PanelFingerReading.Name = "PanelFingerReading";
            this.PanelFingerReading.Size = new System.Drawing.Size(95, 190);
            this.PanelFingerReading.TabIndex = 25;
            this.PanelFingerReading.Visible = false;
            // 
            // ButtonReadFinger
            // 
            this.ButtonReadFinger.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.ButtonReadFinger.Location = new System.Drawing.Point(9, 72);
            this.ButtonReadFinger.Name = "ButtonReadFinger";
            this.ButtonReadFinger.Size = new System.Drawing.Size(78, 23);
            this.ButtonReadFinger.TabIndex = 27;
            this.ButtonReadFinger.Text = "Läs av finger";
            this.ButtonReadFinger.UseVisualStyleBackColor = true;
            this.ButtonReadFinger.Visible = false;
            this.ButtonReadFinger.Click += new System.EventHandler(this.ButtonReadFinger_Click);
            // 
            // PictureBoxFinger
            // 
            this.PictureBoxFinger.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.PictureBoxFinger.Image = ((System.Drawing.Image)(resources.GetObject("PictureBoxFinger.Image")));
            this.PictureBoxFinger.InitialImage = null;
            this.PictureBoxFinger.Location = new System.Drawing.Point(0, 0);
            this.PictureBoxFinger.Name = "PictureBoxFinger";
            this.PictureBoxFinger.Size = new System.Drawing.Size(95, 158);
            this.PictureBoxFinger.TabIndex = 26;
            this.PictureBoxFinger.TabStop = false;
            // 
            // ListViewCardPropertiesTemporary
            // 
            this.ListViewCardPropertiesTemporary.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ListViewCardPropertiesTemporary.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader8,
            this.columnHeader9});
            this.ListViewCardPropertiesTemporary.FullRowSelect = true;
            listViewGroup14.Header = "Card";
            listViewGroup14.Name = "LstViewGroupCard";
            this.ListViewCardPropertiesTemporary.Groups.AddRange(new System.Windows.Forms.ListViewGroup[] {
            listViewGroup14});
            this.ListViewCardPropertiesTemporary.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            listViewItem23.Group = listViewGroup14;
            listViewItem24.Group = listViewGroup14;
            this.ListViewCardPropertiesTemporary.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            listViewItem23,
            listViewItem24});
            this.ListViewCardPropertiesTemporary.Location = new System.Drawing.Point(293, -3);
            this.ListViewCardPropertiesTemporary.Name = "ListViewCardPropertiesTemporary";
            this.ListViewCardPropertiesTemporary.Size = new System.Drawing.Size(426, 420);
            this.ListViewCardPropertiesTemporary.TabIndex = 28;
            this.ListViewCardPropertiesTemporary.UseCompatibleStateImageBehavior = false;
            this.ListViewCardPropertiesTemporary.View = System.Windows.Forms.View.Details;
            this.ListViewCardPropertiesTemporary.SelectedIndexChanged += new System.EventHandler(this.ListViewCardPropertiesTemporary_SelectedIndexChanged);
            // 
            // columnHeader8
            // 
            this.columnHeader8.Text = "Typ";
            this.columnHeader8.Width = 84;
            // 
            // columnHeader9
            // 
            this.columnHeader9.Text = "Värde";
            this.columnHeader9.Width = 250;
            // 
            // PictureBoxFingerPrint
            // 
            this.PictureBoxFingerPrint.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.PictureBoxFingerPrint.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.PictureBoxFingerPrint.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.PictureBoxFingerPrint.Location = new System.Drawing.Point(307, 0);
            this.PictureBoxFingerPrint.Name = "PictureBoxFingerPrint";
            this.PictureBoxFingerPrint.Size = new System.Drawing.Size(426, 420);
            this.PictureBoxFingerPrint.TabIndex = 29;
            this.PictureBoxFingerPrint.TabStop = false;
            // 
            // LargePictureBox
            // 
            this.LargePictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.LargePictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.LargePictureBox.Location = new System.Drawing.Point(268, 25);
            this.LargePictureBox.Name = "LargePictureBox";
            this.LargePictureBox.Size = new System.Drawing.Size(426, 420);
            this.LargePictureBox.TabIndex = 23;
            this.LargePictureBox.TabStop = false;
            this.LargePictureBox.Visible = false;
            // 
            // PictureBoxCard
            // 
            this.PictureBoxCard.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.PictureBoxCard.Image = ((System.Drawing.Image)(resources.GetObject("PictureBoxCard.Image")));
            this.PictureBoxCard.InitialImage = null;
            this.PictureBoxCard.Location = new System.Drawing.Point(14, 29);
            this.PictureBoxCard.Name = "PictureBoxCard";
            this.PictureBoxCard.Size = new System.Drawing.Size(95, 158);
            this.PictureBoxCard.TabIndex = 10;
            this.PictureBoxCard.TabStop = false;
            this.PictureBoxCard.Click += new System.EventHandler(this.PictureBoxCard_Click);
            // 
            // FingerReadDoneHideWindowTimer
            // 
            this.FingerReadDoneHideWindowTimer.Interval = 1200;
            this.FingerReadDoneHideWindowTimer.Tick += new System.EventHandler(this.FingerReadDoneHideWindowTimer_Tick);
            // 
            // ListViewCardPropertiesCscsSmart
            // 
            this.ListViewCardPropertiesCscsSmart.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ListViewCardPropertiesCscsSmart.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader7,
            this.columnHeader10});
            this.ListViewCardPropertiesCscsSmart.FullRowSelect = true;
            listViewGroup15.Header = "Person";
            listViewGroup15.Name = "LstViewGroupPerson";
            listViewGroup16.Header = "Kort";
            listViewGroup16.Name = "ListViewGroupCardInfo";
            listViewGroup17.Header = "Cscsdata";
            listViewGroup17.Name = "listViewGroupCscs";
            this.ListViewCardPropertiesCscsSmart.Groups.AddRange(new System.Windows.Forms.ListViewGroup[] {
            listViewGroup15,
            listViewGroup16,
            listViewGroup17});
            this.ListViewCardPropertiesCscsSmart.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            listViewItem25.Group = listViewGroup15;
            listViewItem26.Group = listViewGroup16;
            listViewItem27.Group = listViewGroup16;
            listViewItem28.Group = listViewGroup16;
            listViewItem29.Group = listViewGroup16;
            listViewItem30.Group = listViewGroup17;
            listViewItem31.Group = listViewGroup17;
            this.ListViewCardPropertiesCscsSmart.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            listViewItem25,
            listViewItem26,
            listViewItem27,
            listViewItem28,
            listViewItem29,
            listViewItem30,
            listViewItem31});
            this.ListViewCardPropertiesCscsSmart.Location = new System.Drawing.Point(361, -3);
            this.ListViewCardPropertiesCscsSmart.Name = "ListViewCardPropertiesCscsSmart";
            this.ListViewCardPropertiesCscsSmart.Size = new System.Drawing.Size(426, 420);
            this.ListViewCardPropertiesCscsSmart.TabIndex = 30;
            this.ListViewCardPropertiesCscsSmart.UseCompatibleStateImageBehavior = false;
            this.ListViewCardPropertiesCscsSmart.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader7
            // 
            this.columnHeader7.Text = "Typ";
            this.columnHeader7.Width = 84;
            // 
            // columnHeader10
            // 
            this.columnHeader10.Text = "Värde";
            this.columnHeader10.Width = 250;
            // 
            // PictureBoxCscsSmartLogo
            // 
            this.PictureBoxCscsSmartLogo.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.PictureBoxCscsSmartLogo.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.PictureBoxCscsSmartLogo.InitialImage = null;
            this.PictureBoxCscsSmartLogo.Location = new System.Drawing.Point(123, 316);
            this.PictureBoxCscsSmartLogo.Name = "PictureBoxCscsSmartLogo";
            this.PictureBoxCscsSmartLogo.Size = new System.Drawing.Size(103, 119);
            this.PictureBoxCscsSmartLogo.TabIndex = 31;
            this.PictureBoxCscsSmartLogo.TabStop = false;
            this.PictureBoxCscsSmartLogo.Visible = false;
            // 
            // PictureBoxCscsSmartHolder
            // 
            this.PictureBoxCscsSmartHolder.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.PictureBoxCscsSmartHolder.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.PictureBoxCscsSmartHolder.InitialImage = null;
            this.PictureBoxCscsSmartHolder.Location = new System.Drawing.Point(252, 316);
            this.PictureBoxCscsSmartHolder.Name = "PictureBoxCscsSmartHolder";
            this.PictureBoxCscsSmartHolder.Size = new System.Drawing.Size(103, 119);
            this.PictureBoxCscsSmartHolder.TabIndex = 32;
            this.PictureBoxCscsSmartHolder.TabStop = false;
            this.PictureBoxCscsSmartHolder.Visible = false;
            // 
            // TimerPreStartAutoSearch
            // 
            this.TimerPreStartAutoSearch.Interval = 15000;
            this.TimerPreStartAutoSearch.Tick += new System.EventHandler(this.TimerPreStartAutoSearch_Tick);
            // 
            // ListViewCardPropertiesIpaf
            // 
            this.ListViewCardPropertiesIpaf.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ListViewCardPropertiesIpaf.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader11,
            this.columnHeader12});
            this.ListViewCardPropertiesIpaf.FullRowSelect = true;
            listViewGroup18.Header = "Person";
            listViewGroup18.Name = "LstViewGroupPerson";
            listViewGroup19.Header = "Kort";
            listViewGroup19.Name = "ListViewGroupCardInfo";
            listViewGroup20.Header = "Cscsdata";
            listViewGroup20.Name = "listViewGroupCscs";
            this.ListViewCardPropertiesIpaf.Groups.AddRange(new System.Windows.Forms.ListViewGroup[] {
            listViewGroup18,
            listViewGroup19,
            listViewGroup20});
            this.ListViewCardPropertiesIpaf.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            listViewItem32.Group = listViewGroup18;
            listViewItem33.Group = listViewGroup19;
            this.ListViewCardPropertiesIpaf.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            listViewItem32,
            listViewItem33});
            this.ListViewCardPropertiesIpaf.Location = new System.Drawing.Point(220, -22);
            this.ListViewCardPropertiesIpaf.Name = "ListViewCardPropertiesIpaf";
            this.ListViewCardPropertiesIpaf.Size = new System.Drawing.Size(426, 420);
            this.ListViewCardPropertiesIpaf.TabIndex = 33;
            this.ListViewCardPropertiesIpaf.UseCompatibleStateImageBehavior = false;
            this.ListViewCardPropertiesIpaf.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader11
            // 
            this.columnHeader11.Text = "Typ";
            this.columnHeader11.Width = 84;
            // 
            // columnHeader12
            // 
            this.columnHeader12.Text = "Värde";
            this.columnHeader12.Width = 250;
            // 
            // ListViewCardPropertiesValtti
            // 
            this.ListViewCardPropertiesValtti.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ListViewCardPropertiesValtti.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader13,
            this.columnHeader14});
            this.ListViewCardPropertiesValtti.FullRowSelect = true;
            listViewGroup21.Header = "Kort";
            listViewGroup21.Name = "ListViewGroupCardInfo";
            listViewGroup21.Tag = "";
            this.ListViewCardPropertiesValtti.Groups.AddRange(new System.Windows.Forms.ListViewGroup[] {
            listViewGroup21});
            this.ListViewCardPropertiesValtti.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            listViewItem34.Group = listViewGroup21;
            this.ListViewCardPropertiesValtti.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            listViewItem34});
            this.ListViewCardPropertiesValtti.Location = new System.Drawing.Point(174, 29);
            this.ListViewCardPropertiesValtti.Name = "ListViewCardPropertiesValtti";
            this.ListViewCardPropertiesValtti.Size = new System.Drawing.Size(309, 211);
            this.ListViewCardPropertiesValtti.TabIndex = 34;
            this.ListViewCardPropertiesValtti.UseCompatibleStateImageBehavior = false;
            this.ListViewCardPropertiesValtti.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader13
            // 
            this.columnHeader13.Text = "Typ";
            this.columnHeader13.Width = 84;
            // 
            // columnHeader14
            // 
            this.columnHeader14.Text = "Värde";
            this.columnHeader14.Width = 250;
            // 
            // ListViewCardPropertiesUnknown
            // 
            this.ListViewCardPropertiesUnknown.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ListViewCardPropertiesUnknown.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader15,
            this.columnHeader16});
            this.ListViewCardPropertiesUnknown.FullRowSelect = true;
            listViewGroup22.Header = "Kort";
            listViewGroup22.Name = "ListViewGroupCardInfo";
            listViewGroup22.Tag = "";
            this.ListViewCardPropertiesUnknown.Groups.AddRange(new System.Windows.Forms.ListViewGroup[] {
            listViewGroup22});
            this.ListViewCardPropertiesUnknown.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            listViewItem35.Group = listViewGroup22;
            this.ListViewCardPropertiesUnknown.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            listViewItem35});
            this.ListViewCardPropertiesUnknown.Location = new System.Drawing.Point(192, 156);
            this.ListViewCardPropertiesUnknown.Name = "ListViewCardPropertiesUnknown";
            this.ListViewCardPropertiesUnknown.Size = new System.Drawing.Size(309, 211);
            this.ListViewCardPropertiesUnknown.TabIndex = 35;
            this.ListViewCardPropertiesUnknown.UseCompatibleStateImageBehavior = false;
            this.ListViewCardPropertiesUnknown.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader15
            // 
            this.columnHeader15.Text = "Typ";
            this.columnHeader15.Width = 84;
            // 
            // columnHeader16
            // 
            this.columnHeader16.Text = "Värde";
            this.columnHeader16.Width = 250;
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Size = new System.Drawing.Size(209, 6);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(553, 474);
            this.Controls.Add(this.ListViewCardPropertiesUnknown);
            this.Controls.Add(this.ListViewCardPropertiesValtti);
            this.Controls.Add(this.ListViewCardPropertiesIpaf);
            this.Controls.Add(this.PictureBoxCscsSmartHolder);
            this.Controls.Add(this.PictureBoxCscsSmartLogo);
            this.Controls.Add(this.PictureBoxFingerPrint);
            this.Controls.Add(this.ListViewCardPropertiesCscsSmart);
            this.Controls.Add(this.PanelRegistration);
            this.Controls.Add(this.ListViewCardPropertiesTemporary);
            this.Controls.Add(this.ListViewCardPropertiesCscs);
            this.Controls.Add(this.LargePictureBox);
            this.Controls.Add(this.ListViewCardPropertiesDefault);
            this.Controls.Add(this.ListViewCardPropertiesBnid);
            this.Controls.Add(this.StatusStripMain);
            this.Controls.Add(this.ListViewCardPropertiesSelvovan);
            this.Controls.Add(this.PictureBoxCard);
            this.Controls.Add(this.MenuStripMain);
            this.Controls.Add(this.PanelFingerReading);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Simple Lanririx Reader";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            this.Resize += new System.EventHandler(this.MainForm_Resize);
            this.MenuStripMain.ResumeLayout(false);
            this.MenuStripMain.PerformLayout();
            this.MenuStripTray.ResumeLayout(false);
            this.StatusStripMain.ResumeLayout(false);
            this.StatusStripMain.PerformLayout();
            this.PanelRegistration.ResumeLayout(false);
            this.PanelFingerReading.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.PictureBoxFinger)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.PictureBoxFingerPrint)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LargePictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.PictureBoxCard)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.PictureBoxCscsSmartLogo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.PictureBoxCscsSmartHolder)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

    }
}
