/*
 * A dialog that collects one card server's name, address and type. The constructor fills the type
 * list from the owning WebServiceSelector. For editing, WebServiceSelectorSetUpdateValues fills
 * the fields and renames the texts. ButtonOK_Click checks the trimmed input and calls back into
 * the selector for the name check. After OK, the caller reads the result through ServerName,
 * ServerAddress and ServerType.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FensaRix.Selvovan.Reader
{
    /// <summary>
    /// Dialog that adds a card server to the server list, or edits one after
    /// WebServiceSelectorSetUpdateValues. OK is taken only when the name and address are filled
    /// in, the address is a valid url and the name is not used by another row of the list.
    /// </summary>
    public class WebServiceSelectorAddServer : System.Windows.Forms.Form
    {
        /// <summary>
        /// Kept only for the name check in ButtonOK_Click. The type names are taken from the
        /// constructor argument directly.
        /// </summary>
        protected WebServiceSelector Selector;

        /// <summary>
        /// The name of the edited server; null when adding.
        /// </summary>
        protected string UpdatedServerName;

        private System.Windows.Forms.Label LabelName;
        private System.Windows.Forms.Label LabelAddress;
        private System.Windows.Forms.Label LabelType;
        private System.Windows.Forms.TextBox TextBoxName;
        private System.Windows.Forms.TextBox TextBoxAddress;
        private System.Windows.Forms.ComboBox ComboBoxType;
        private System.Windows.Forms.Button ButtonOK;
        private System.Windows.Forms.Button ButtonCancel;

        public WebServiceSelectorAddServer(WebServiceSelector owner)
        {
            this.Selector = owner;

            InitializeComponent();

            // Add localized texts
            this.Text = StringResources.LoadString("FormWebServiceTitleAdd");
            this.LabelName.Text = StringResources.LoadString("FormWebServiceSelectorAddServerName");
            this.LabelAddress.Text = StringResources.LoadString("FormWebServiceSelectorAddServerAddress");
            this.LabelType.Text = StringResources.LoadString("FormWebServiceSelectorAddServerType");
            this.ButtonOK.Text = StringResources.LoadString("FormWebServiceSelectorAddServerAdd");
            this.ButtonCancel.Text = StringResources.LoadString("FormWebServiceSelectorAddServerCancel");

            // The items follow the order of SisServerType, so the index is the type.
            this.ComboBoxType.Items.Add(owner.GetServerTypeName(SisServerType.Sis2));
            this.ComboBoxType.Items.Add(owner.GetServerTypeName(SisServerType.Sis2AD));
            // Index 0, so a new server starts as Sis2.
            this.ComboBoxType.SelectedIndex = (int)SisServerType.Sis2;
        }

        public string ServerName
        {
            // Trimmed, so a name of only spaces counts as empty in ButtonOK_Click, and " Test " is
            // checked and returned as "Test".
            get { return this.TextBoxName.Text.Trim(); }
        }

        public string ServerAddress
        {
            get { return this.TextBoxAddress.Text.Trim(); }
        }

        public SisServerType ServerType
        {
            // The cast needs the item order set in the constructor. With DropDownList style no
            // other text can be typed.
            get { return (SisServerType)this.ComboBoxType.SelectedIndex; }
        }

        /// <summary>
        /// Turns the dialog into the edit dialog of the item. Its own name does not count as used.
        /// </summary>
        public void WebServiceSelectorSetUpdateValues(ServerManagerItem item)
        {
            // Example: while editing "Test", keeping "Test" skips IsServiceNameUsed. The !=
            // comparison is ordinal, so renaming it to "test" is still checked.
            this.UpdatedServerName = item.WebServiceName;
            this.TextBoxName.Text = item.WebServiceName;
            this.TextBoxAddress.Text = item.WebServiceUrl;
            this.ComboBoxType.SelectedIndex = (int)item.ServerType;

            this.Text = StringResources.LoadString("FormWebServiceTitleUpdate");
            this.ButtonOK.Text = StringResources.LoadString("FormWebServiceSelectorAddServerUpdate");
        }

        private void ButtonOK_Click(object sender, EventArgs e)
        {
            // The checks run in order and only the first failure is reported. For example, an
            // empty name with a bad address shows only the empty-field warning.
            string error = null;
            if (this.ServerName.Length == 0 || this.ServerAddress.Length == 0)
            {
                error = "PopupWebServiceSelectorAddServerErrorEmpty";
            }
            else if (!WebServiceSelector.CheckUrlValidity(this.ServerAddress))
            {
                error = "PopupWebServiceSelectorAddServerErrorInvalidUrl";
            }
            else if (this.ServerName != this.UpdatedServerName && this.Selector.IsServiceNameUsed(this.ServerName))
            {
                error = "PopupWebServiceSelectorAddServerErrorUnique";
            }

            if (error != null)
            {
                // error holds a resource key, and its text is loaded only here. Returning keeps
                // the dialog open with the input as typed, since ButtonOK sets no DialogResult of
                // its own.
                MessageBox.Show(this, StringResources.LoadString(error), StringResources.LoadString("Warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// The Swedish texts set here are replaced by the loaded strings in the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            this.LabelName = new System.Windows.Forms.Label();
            this.LabelAddress = new System.Windows.Forms.Label();
            this.LabelType = new System.Windows.Forms.Label();
            this.TextBoxName = new System.Windows.Forms.TextBox();
            this.TextBoxAddress = new System.Windows.Forms.TextBox();
            this.ComboBoxType = new System.Windows.Forms.ComboBox();
            this.ButtonOK = new System.Windows.Forms.Button();
            this.ButtonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // LabelName
            // 
            this.LabelName.Location = new System.Drawing.Point(8, 12);
            this.LabelName.Name = "LabelName";
            this.LabelName.Size = new System.Drawing.Size(70, 20);
            this.LabelName.TabIndex = 0;
            this.LabelName.Text = "Namn";
            // 
            // TextBoxName
            // 
            this.TextBoxName.Location = new System.Drawing.Point(84, 10);
            this.TextBoxName.Name = "TextBoxName";
            this.TextBoxName.Size = new System.Drawing.Size(276, 20);
            this.TextBoxName.TabIndex = 1;
            // 
            // LabelAddress
            // 
            this.LabelAddress.Location = new System.Drawing.Point(8, 40);
            this.LabelAddress.Name = "LabelAddress";
            this.LabelAddress.Size = new System.Drawing.Size(70, 20);
            this.LabelAddress.TabIndex = 2;
            this.LabelAddress.Text = "Adress";
            // 
            // TextBoxAddress
            // 
            this.TextBoxAddress.Location = new System.Drawing.Point(84, 38);
            this.TextBoxAddress.Name = "TextBoxAddress";
            this.TextBoxAddress.Size = new System.Drawing.Size(276, 20);
            this.TextBoxAddress.TabIndex = 3;
            // 
            // LabelType
            // 
            this.LabelType.Location = new System.Drawing.Point(8, 68);
            this.LabelType.Name = "LabelType";
            this.LabelType.Size = new System.Drawing.Size(70, 20);
            this.LabelType.TabIndex = 4;
            this.LabelType.Text = "Typ";
            // 
            // ComboBoxType
            // 
            this.ComboBoxType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ComboBoxType.Location = new System.Drawing.Point(84, 66);
            this.ComboBoxType.Name = "ComboBoxType";
            this.ComboBoxType.Size = new System.Drawing.Size(276, 21);
            this.ComboBoxType.TabIndex = 5;
            // 
            // ButtonOK
            // 
            this.ButtonOK.Location = new System.Drawing.Point(204, 100);
            this.ButtonOK.Name = "ButtonOK";
            this.ButtonOK.Size = new System.Drawing.Size(75, 23);
            this.ButtonOK.TabIndex = 6;
            this.ButtonOK.Text = "Lägg till";
            this.ButtonOK.Click += new System.EventHandler(this.ButtonOK_Click);
            // 
            // ButtonCancel
            // 
            this.ButtonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.ButtonCancel.Location = new System.Drawing.Point(285, 100);
            this.ButtonCancel.Name = "ButtonCancel";
            this.ButtonCancel.Size = new System.Drawing.Size(75, 23);
            this.ButtonCancel.TabIndex = 7;
            this.ButtonCancel.Text = "Avbryt";
            // 
            // WebServiceSelectorAddServer
            // 
            this.AcceptButton = this.ButtonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.ButtonCancel;
            this.ClientSize = new System.Drawing.Size(372, 135);
            this.Controls.Add(this.LabelName);
            this.Controls.Add(this.TextBoxName);
            this.Controls.Add(this.LabelAddress);
            this.Controls.Add(this.TextBoxAddress);
            this.Controls.Add(this.LabelType);
            this.Controls.Add(this.ComboBoxType);
            this.Controls.Add(this.ButtonOK);
            this.Controls.Add(this.ButtonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WebServiceSelectorAddServer";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Lägg till server";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
