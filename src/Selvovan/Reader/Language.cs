using System;
using System.Drawing;
using System.Windows.Forms;

namespace FensaRix.Selvovan.Reader
{
    /// <summary>
    /// Lets the user choose the language of the program among those that have strings, and
    /// stores the choice through MainForm.SetLanguage. The strings are loaded once per run, in the
    /// language chosen at that time, so at the first start the dialog must not load any, and a
    /// later change takes effect at the next start.
    /// </summary>
    public class Language : System.Windows.Forms.Form
    {
        protected MainForm MainForm;

        private System.Windows.Forms.ListBox ListBoxLanguages;
        private System.Windows.Forms.Button ButtonOK;
        private System.Windows.Forms.Button ButtonCancel;

        public Language(MainForm mainForm, string currentLanguage, bool firstStart)
        {
            this.MainForm = mainForm;

            InitializeComponent();

            this.ListBoxLanguages.Items.Add(StringResources.Language_se);
            this.ListBoxLanguages.Items.Add(StringResources.Language_en);
            this.ListBoxLanguages.Items.Add(StringResources.Language_no);

            // The current language is preselected, Swedish (the default strings) when none is.
            int index = this.ListBoxLanguages.FindStringExact(currentLanguage);
            this.ListBoxLanguages.SelectedIndex = index < 0 ? 0 : index;

            // At the first start a language must be chosen. Later the strings of the language in
            // use are loaded already and can be used here.
            this.ButtonCancel.Visible = !firstStart;
            this.ControlBox = !firstStart;
            if (!firstStart)
            {
                this.Text = StringResources.LoadString("FormMainMenuSettingsSelectLanguage");
                this.ButtonCancel.Text = StringResources.LoadString("FormWebServiceSelectorCancel");
            }
        }

        private void ButtonOK_Click(object sender, EventArgs e)
        {
            this.MainForm.SetLanguage((string)this.ListBoxLanguages.SelectedItem);
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void InitializeComponent()
        {
            this.ListBoxLanguages = new System.Windows.Forms.ListBox();
            this.ButtonOK = new System.Windows.Forms.Button();
            this.ButtonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // ListBoxLanguages
            // 
            this.ListBoxLanguages.Location = new System.Drawing.Point(12, 12);
            this.ListBoxLanguages.Name = "ListBoxLanguages";
            this.ListBoxLanguages.Size = new System.Drawing.Size(180, 69);
            this.ListBoxLanguages.TabIndex = 0;
            this.ListBoxLanguages.DoubleClick += new System.EventHandler(this.ButtonOK_Click);
            // 
            // ButtonOK
            // 
            this.ButtonOK.Location = new System.Drawing.Point(198, 12);
            this.ButtonOK.Name = "ButtonOK";
            this.ButtonOK.Size = new System.Drawing.Size(75, 23);
            this.ButtonOK.TabIndex = 1;
            this.ButtonOK.Text = "OK";
            this.ButtonOK.Click += new System.EventHandler(this.ButtonOK_Click);
            // 
            // ButtonCancel
            // 
            this.ButtonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.ButtonCancel.Location = new System.Drawing.Point(198, 41);
            this.ButtonCancel.Name = "ButtonCancel";
            this.ButtonCancel.Size = new System.Drawing.Size(75, 23);
            this.ButtonCancel.TabIndex = 2;
            this.ButtonCancel.Text = "Avbryt";
            // 
            // Language
            // 
            this.AcceptButton = this.ButtonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.ButtonCancel;
            this.ClientSize = new System.Drawing.Size(285, 93);
            this.Controls.Add(this.ListBoxLanguages);
            this.Controls.Add(this.ButtonOK);
            this.Controls.Add(this.ButtonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Language";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Språk / Language";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
