/*
 * A small fixed-size dialog showing the program name from string resources, the web service
 * version and the main window's icon. Its OK button is both the accept and the cancel button, so
 * Enter and Escape close it with DialogResult.OK. Double-clicking the picture calls
 * EnterSuperAdminMode on the main window passed in.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FensaRix.Selvovan.Reader
{
    /// <summary>
    /// Shows the program's name and version. A double-click on the picture enters the main
    /// window's super admin mode, which shows Reader > Delete keys and Settings > Select server.
    /// </summary>
    public class About : System.Windows.Forms.Form
    {
        /// <summary>
        /// Only the double-click handler reads this field; the constructor uses its parameter
        /// directly.
        /// </summary>
        protected MainForm MainForm;

        private System.Windows.Forms.PictureBox PictureBoxLogo;
        private System.Windows.Forms.Label LabelName;
        private System.Windows.Forms.Label LabelVersion;
        private System.Windows.Forms.Button ButtonOK;

        public About(MainForm mainForm)
        {
            this.MainForm = mainForm;

            InitializeComponent();

            // Add localized texts
            this.Text = StringResources.LoadString("FormAboutHeader");
            this.ButtonOK.Text = StringResources.LoadString("FormAboutButtonOk");
            this.LabelName.Text = StringResources.LoadString("FormAboutHeader");
            this.LabelVersion.Text = Version.WebServiceSis2Version;
            this.PictureBoxLogo.Image = mainForm.Icon.ToBitmap();
        }

        private void PictureBoxLogo_DoubleClick(object sender, EventArgs e)
        {
            this.MainForm.EnterSuperAdminMode();
        }

        private void InitializeComponent()
        {
            this.PictureBoxLogo = new System.Windows.Forms.PictureBox();
            this.LabelName = new System.Windows.Forms.Label();
            this.LabelVersion = new System.Windows.Forms.Label();
            this.ButtonOK = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.PictureBoxLogo)).BeginInit();
            this.SuspendLayout();
            // 
            // PictureBoxLogo
            // 
            this.PictureBoxLogo.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.PictureBoxLogo.Location = new System.Drawing.Point(12, 12);
            this.PictureBoxLogo.Name = "PictureBoxLogo";
            this.PictureBoxLogo.Size = new System.Drawing.Size(48, 48);
            this.PictureBoxLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.PictureBoxLogo.TabIndex = 0;
            this.PictureBoxLogo.TabStop = false;
            this.PictureBoxLogo.DoubleClick += new System.EventHandler(this.PictureBoxLogo_DoubleClick);
            // 
            // LabelName
            // 
            this.LabelName.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold);
            this.LabelName.Location = new System.Drawing.Point(72, 12);
            this.LabelName.Name = "LabelName";
            this.LabelName.Size = new System.Drawing.Size(220, 20);
            this.LabelName.TabIndex = 1;
            // 
            // LabelVersion
            // 
            this.LabelVersion.Location = new System.Drawing.Point(72, 40);
            this.LabelVersion.Name = "LabelVersion";
            this.LabelVersion.Size = new System.Drawing.Size(220, 20);
            this.LabelVersion.TabIndex = 2;
            // 
            // ButtonOK
            // 
            this.ButtonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.ButtonOK.Location = new System.Drawing.Point(217, 72);
            this.ButtonOK.Name = "ButtonOK";
            this.ButtonOK.Size = new System.Drawing.Size(75, 23);
            this.ButtonOK.TabIndex = 3;
            this.ButtonOK.Text = "Ok";
            // 
            // About
            // 
            this.AcceptButton = this.ButtonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.ButtonOK;
            this.ClientSize = new System.Drawing.Size(304, 107);
            this.Controls.Add(this.PictureBoxLogo);
            this.Controls.Add(this.LabelName);
            this.Controls.Add(this.LabelVersion);
            this.Controls.Add(this.ButtonOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "About";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            ((System.ComponentModel.ISupportInitialize)(this.PictureBoxLogo)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
