/*
 * Collects a user name and password and checks them against the server's login web service. The
 * dialog closes with DialogResult.OK only when the service accepts them. The OK click runs Login
 * on a thread-pool thread through the delegate's BeginInvoke, so the dialog stays responsive.
 * Login stores the entered values on the shared Server.Sis2Credentials, calls the service and
 * hands the outcome back to the UI thread through the form's BeginInvoke. LoginDone then saves the
 * login name to the registry and either closes or reports the failure. A one-shot timer enables
 * the password box and OK shortly after start.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Web.Services.Protocols;
using FensaRix.Utilities;
using FensaRix.Selvovan.Reader.SisCardReaderService;

namespace FensaRix.Selvovan.Reader
{
	public class WebLogin : System.Windows.Forms.Form
	{
		#region Variables

		// Delegates
		private delegate void LoginDelegate(string name, string password, bool rememberMe);
		/// <summary>
		/// Lets the worker thread queue the outcome, plus any caught exception, onto the UI thread.
		/// </summary>
		private delegate void LoginDoneDelegate(LoginResult result, Exception e);
		/// <summary>
		/// Outcome chosen in Login from the service's boolean reply or a caught exception, and
		/// branched on in LoginDone.
		/// </summary>
		private enum LoginResult
		{
			LoginOk = 0,
			LoginBad = 1,
			LoginException = 2,
			LoginIncompability = 3
		}

		// Server
		protected ServerData Server;

		// Registry
		protected const string RegisterNameRemeberMe = "RememberMe";
		/// <summary>
		/// Registry value names; the remember flag is stored as "1" or "0" and the login name as
		/// plain text.
		/// </summary>
		protected const string RegisterNameLoginName = "LatestLoginName";
		#endregion

        private System.Windows.Forms.StatusBar StatusBarService;
		private System.Windows.Forms.StatusBarPanel StatusBarPanel1;
		private System.Windows.Forms.Button ButtonCancel;
		private System.Windows.Forms.Button ButtonOK;
		private System.Windows.Forms.TextBox TextBoxPassword;
        private System.Windows.Forms.TextBox TextBoxName;
		private System.Windows.Forms.Label LabelPassword;
		private System.Windows.Forms.Label LabelName;
		private System.Windows.Forms.Label LabelLoginInfo;
		/// <summary>
		/// Starts enabled with a 200 ms interval and switches itself off on its first tick, so it
		/// acts as a single delayed call.
		/// </summary>
		private System.Windows.Forms.Timer TimerPasswordEnable;
        /// <summary>
        /// Created checked, disabled and hidden, and LoadLoginCredentials forces it to checked as
        /// well, so SaveLoginCredentials keeps the typed name.
        /// </summary>
        private System.Windows.Forms.CheckBox CheckBoxRememberMe;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		#region Constructor and destructor

		public WebLogin(ServerData server)
		{
			// Must be set before any attempt, because Login reads its credentials and service
			// proxy.
			this.Server = server;

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Runs after InitializeComponent because it writes into controls that
			// InitializeComponent creates.
			LoadLoginCredentials();
			
			// Add localized texts
			this.Text = StringResources.LoadString("FormWebLoginHeader");
			this.LabelLoginInfo.Text = StringResources.LoadString("FormWebLoginLabelLoginInfo");
			this.LabelName.Text = StringResources.LoadString("FormWebLoginLabelName");
			this.LabelPassword.Text = StringResources.LoadString("FormWebLoginLabelPassword");
			this.ButtonOK.Text = StringResources.LoadString("FormWebLoginButtonOk");
			this.ButtonCancel.Text = StringResources.LoadString("FormWebLoginButtonCancel");
			this.CheckBoxRememberMe.Text = StringResources.LoadString("FormWebRememberMe");
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion

		#region Code

		private void WebLogin_Shown(object sender, System.EventArgs e)
		{
		}
        /// <summary>
        /// Unchecked stores an empty name, clearing the remembered one; checked stores the current
        /// text.
        /// </summary>
        private void SaveLoginCredentials()
        {
            string loginName = this.TextBoxName.Text;
            if (!CheckBoxRememberMe.Checked)
                loginName = "";
            RegistryHelper.SetValue(RegisterNameRemeberMe, CheckBoxRememberMe.Checked ? "1" : "0");
            RegistryHelper.SetValue(RegisterNameLoginName, loginName);
        }

        private void LoadLoginCredentials()
        {
            // Any registry error is swallowed, so the dialog still opens, just without a prefilled
            // name.
            try
            {
                object o = RegistryHelper.GetValue(RegisterNameRemeberMe);
                if (o != null)
                    CheckBoxRememberMe.Checked = o.ToString() != "0";
                // Always remember the login name.
                CheckBoxRememberMe.Checked = true;
                if (CheckBoxRememberMe.Checked)
                {
                    // Load login credentials
                    o = RegistryHelper.GetValue(RegisterNameLoginName);
                    if (o != null)
                        TextBoxName.Text = o.ToString();
                }
            }
            catch (Exception) { }
        }


		private void ButtonOK_Click(object sender, System.EventArgs e)
		{
			// Disabling OK blocks a second concurrent attempt until LoginDone re-enables it.
			Cursor = Cursors.AppStarting;
			ButtonOK.Enabled = false;
			SetStatusBarText(StringResources.LoadString("WebLoginWorking"));

			// Start a thread that will wait on the web service. (Needed to have a responsive GUI)
			LoginDelegate webLogin = new LoginDelegate(Login);
			// Control values are read here on the UI thread and passed as arguments, so the worker
			// never touches the controls.
			webLogin.BeginInvoke(TextBoxName.Text, TextBoxPassword.Text, CheckBoxRememberMe.Checked, null, null);
		}


        public void SetStatusBarText(string text)
        {
            this.StatusBarPanel1.Text = text;
        }

		#region Web service

		/// <summary>
		/// Runs on the worker thread and ends each outcome in a queued LoginDone call. An exception
		/// from queuing the failure report, for example when the form no longer has a handle, is
		/// swallowed.
		/// </summary>
		private void Login(string name, string password, bool rememberMe)
		{
			try 
			{
				LoginDoneDelegate loginCompleteDelegate = new LoginDoneDelegate(LoginDone);

				// These values stay on the shared server data even when the login is rejected.
				this.Server.Sis2Credentials.UserName = name;
				this.Server.Sis2Credentials.Password = password;

				// Invoke the web service
                bool loggedIn = Server.Sis2Service.LogIn(name, password);
				// Done
				this.BeginInvoke(loginCompleteDelegate, new object[] {loggedIn ? LoginResult.LoginOk : LoginResult.LoginBad, null});
			}
			catch (Exception e) 
			{
				try
				{
					LoginDoneDelegate loginCompleteDelegate = new LoginDoneDelegate(LoginDone);
					this.BeginInvoke(loginCompleteDelegate,  new object[] {LoginResult.LoginException, e});
				}
				catch (Exception)
				{
				}
			}
		}		

		/// <summary>
		/// Runs on the UI thread and saves credentials before it branches, so this happens on every
		/// outcome. A bad login keeps the dialog open for another try.
		/// </summary>
		private void LoginDone(LoginResult result, Exception e)
		{
			Cursor = Cursors.Default;

			// Save login credentials (or clear if remember me is unchecked)
			SaveLoginCredentials();

			// Evaluate login result
			if (result == LoginResult.LoginOk)
			{
				DialogResult = DialogResult.OK;
				Close();
				return;
			}
			else 
			{
				// Allow clicking OK again
				ButtonOK.Enabled = true;

				if (result == LoginResult.LoginBad)
				{
					// Bad username or password
					string mes = StringResources.LoadString("WebLoginBadLogin");
					SetStatusBarText(mes);
					MessageBox.Show(this, mes, StringResources.LoadString("Error"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
				else if (result == LoginResult.LoginIncompability)
				{
					// Server is to old
					string mes = StringResources.LoadString("WebLoginIncompability");
					SetStatusBarText("");
					MessageBox.Show(this, mes, StringResources.LoadString("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
					Close();
				}
				else 
				{
					// Exception
					string url = this.Server.Sis2Service.Url;
					SetStatusBarText("");
					// An exception message containing HTML gets a dedicated dialog that shows the
					// raw text. Any other message is formatted with the service URL.
					if (HtmlErrorWarning.ContainsHtmlCode(e.Message))
					{
						string mesHtml = string.Format(StringResources.LoadString("WebLoginExceptionHTML"), url);
						HtmlErrorWarning html = new HtmlErrorWarning(StringResources.LoadString("Error"), mesHtml, e.Message);
						html.ShowDialog(this);
					}
					else 
					{
						string mes = string.Format(StringResources.LoadString("WebLoginException"), url, e.Message);
						MessageBox.Show(this, mes, StringResources.LoadString("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
				}

				return;
			}
		}

		#endregion

        /// <summary>
        /// Clears any password text, enables input, and focuses the password box when a name is
        /// already filled in.
        /// </summary>
        private void TimerPasswordEnable_Tick(object sender, System.EventArgs e)
        {
            TimerPasswordEnable.Enabled = false;

            TextBoxPassword.Text = "";
            TextBoxPassword.Enabled = true;
            ButtonOK.Enabled = true;
            if (TextBoxName.Text.Length != 0)
                TextBoxPassword.Focus();
        }

		private void WebLogin_Load(object sender, System.EventArgs e)
		{
		}

		#endregion

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WebLogin));
            this.StatusBarService = new System.Windows.Forms.StatusBar();
            this.StatusBarPanel1 = new System.Windows.Forms.StatusBarPanel();
            this.ButtonCancel = new System.Windows.Forms.Button();
            this.ButtonOK = new System.Windows.Forms.Button();
            this.TextBoxPassword = new System.Windows.Forms.TextBox();
            this.TextBoxName = new System.Windows.Forms.TextBox();
            this.LabelPassword = new System.Windows.Forms.Label();
            this.LabelName = new System.Windows.Forms.Label();
            this.LabelLoginInfo = new System.Windows.Forms.Label();
            this.TimerPasswordEnable = new System.Windows.Forms.Timer(this.components);
            this.CheckBoxRememberMe = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.StatusBarPanel1)).BeginInit();
            this.SuspendLayout();
            // 
            // StatusBarService
            // 
            this.StatusBarService.Location = new System.Drawing.Point(0, 108);
            this.StatusBarService.Name = "StatusBarService";
            this.StatusBarService.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
            this.StatusBarPanel1});
            this.StatusBarService.ShowPanels = true;
            this.StatusBarService.Size = new System.Drawing.Size(374, 22);
            this.StatusBarService.SizingGrip = false;
            this.StatusBarService.TabIndex = 15;
            // 
            // StatusBarPanel1
            // 
            this.StatusBarPanel1.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
            this.StatusBarPanel1.Name = "StatusBarPanel1";
            this.StatusBarPanel1.Width = 374;
            // 
            // ButtonCancel
            // 
            this.ButtonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.ButtonCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.ButtonCancel.Location = new System.Drawing.Point(287, 80);
            this.ButtonCancel.Name = "ButtonCancel";
            this.ButtonCancel.Size = new System.Drawing.Size(75, 23);
            this.ButtonCancel.TabIndex = 7;
            this.ButtonCancel.Text = "Avbryt";
            // 
            // ButtonOK
            // 
            this.ButtonOK.Enabled = false;
            this.ButtonOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.ButtonOK.Location = new System.Drawing.Point(287, 48);
            this.ButtonOK.Name = "ButtonOK";
            this.ButtonOK.Size = new System.Drawing.Size(75, 23);
            this.ButtonOK.TabIndex = 6;
            this.ButtonOK.Text = "OK";
            this.ButtonOK.Click += new System.EventHandler(this.ButtonOK_Click);
            // 
            // TextBoxPassword
            // 
            this.TextBoxPassword.Enabled = false;
            this.TextBoxPassword.Location = new System.Drawing.Point(90, 80);
            this.TextBoxPassword.Name = "TextBoxPassword";
            this.TextBoxPassword.PasswordChar = '*';
            this.TextBoxPassword.Size = new System.Drawing.Size(191, 20);
            this.TextBoxPassword.TabIndex = 4;
            // 
            // TextBoxName
            // 
            this.TextBoxName.Location = new System.Drawing.Point(90, 48);
            this.TextBoxName.Name = "TextBoxName";
            this.TextBoxName.Size = new System.Drawing.Size(191, 20);
            this.TextBoxName.TabIndex = 2;
            // 
            // LabelPassword
            // 
            this.LabelPassword.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.LabelPassword.Location = new System.Drawing.Point(8, 80);
            this.LabelPassword.Name = "LabelPassword";
            this.LabelPassword.Size = new System.Drawing.Size(76, 23);
            this.LabelPassword.TabIndex = 3;
            this.LabelPassword.Text = "&Lösenord:";
            // 
            // LabelName
            // 
            this.LabelName.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.LabelName.Location = new System.Drawing.Point(8, 48);
            this.LabelName.Name = "LabelName";
            this.LabelName.Size = new System.Drawing.Size(76, 23);
            this.LabelName.TabIndex = 1;
            this.LabelName.Text = "&Namn:";
            // 
            // LabelLoginInfo
            // 
            this.LabelLoginInfo.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.LabelLoginInfo.Location = new System.Drawing.Point(8, 8);
            this.LabelLoginInfo.Name = "LabelLoginInfo";
            this.LabelLoginInfo.Size = new System.Drawing.Size(354, 32);
            this.LabelLoginInfo.TabIndex = 0;
            this.LabelLoginInfo.Text = "Använd samma inloggningsuppgifter som du gör på Internet.";
            // 
            // TimerPasswordEnable
            // 
            this.TimerPasswordEnable.Enabled = true;
            this.TimerPasswordEnable.Interval = 200;
            this.TimerPasswordEnable.Tick += new System.EventHandler(this.TimerPasswordEnable_Tick);
            // 
            // CheckBoxRememberMe
            // 
            this.CheckBoxRememberMe.AutoSize = true;
            this.CheckBoxRememberMe.Checked = true;
            this.CheckBoxRememberMe.CheckState = System.Windows.Forms.CheckState.Checked;
            this.CheckBoxRememberMe.Enabled = false;
            this.CheckBoxRememberMe.Location = new System.Drawing.Point(90, 109);
            this.CheckBoxRememberMe.Name = "CheckBoxRememberMe";
            this.CheckBoxRememberMe.Size = new System.Drawing.Size(89, 17);
            this.CheckBoxRememberMe.TabIndex = 5;
            this.CheckBoxRememberMe.Text = "Kom ihåg mig";
            this.CheckBoxRememberMe.UseVisualStyleBackColor = true;
            this.CheckBoxRememberMe.Visible = false;
            // 
            // WebLogin
            // 
            this.AcceptButton = this.ButtonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.ButtonCancel;
            this.ClientSize = new System.Drawing.Size(374, 130);
            this.Controls.Add(this.CheckBoxRememberMe);
            this.Controls.Add(this.StatusBarService);
            this.Controls.Add(this.ButtonCancel);
            this.Controls.Add(this.ButtonOK);
            this.Controls.Add(this.TextBoxPassword);
            this.Controls.Add(this.TextBoxName);
            this.Controls.Add(this.LabelPassword);
            this.Controls.Add(this.LabelName);
            this.Controls.Add(this.LabelLoginInfo);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WebLogin";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Logga in";
            this.Load += new System.EventHandler(this.WebLogin_Load);
            this.Shown += new System.EventHandler(this.WebLogin_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.StatusBarPanel1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

		#endregion
	}
}
