/*
 * Shows a modal-style dialog listing status messages in a two-column list, with the time in the
 * first column and the text in the second. The constructor fills the list once from the items it
 * is given. The copy button rebuilds tab-separated text from the rows on screen, not from the
 * items. Each StatusLogItem fixes its timestamp when it is created.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace FensaRix.Selvovan.Reader
{
    /// <summary>
    /// Displays a hstory of status messages.
    /// </summary>
    public class StatusLog : Form
    {

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ListView ListViewStatusLog;
        private System.Windows.Forms.ColumnHeader ColumnHeaderTime;
        private System.Windows.Forms.ColumnHeader ColumnHeaderText;
        private System.Windows.Forms.Button ButtonCopy;
        private System.Windows.Forms.Button ButtonClose;

        /// <summary>
        /// Construct.
        /// </summary>
        /// <param name="items">Status log items to display.</param>
        public StatusLog(StatusLogItem[] items)
        {
            // Must run first: it creates the controls used below. The resource lookups then
            // replace the captions hard-coded in the designer.
            InitializeComponent();

            Text = StringResources.LoadString("FormStatusLogHeader");
            ButtonCopy.Text = StringResources.LoadString("FormStatusLogButtonCopy");
            ButtonClose.Text = StringResources.LoadString("FormStatusLogButtonClose");

            foreach (StatusLogItem item in items)
            {
                // The time text uses the current culture's default DateTime format. The message is
                // added as the second sub-item so it lines up with the second column header.
                ListViewItem viewItem = new ListViewItem(item.Time.ToString());
                viewItem.SubItems.Add(item.Text);
                ListViewStatusLog.Items.Add(viewItem);
            }
        }

        /// <summary>
        /// Close the form when the close button is clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonClose_Click(object sender, EventArgs e)
        {
            // Enter and Escape also reach this handler, because the form sets this button as both
            // its AcceptButton and its CancelButton.
            Close();
        }

        /// <summary>
        /// Copy status log items to clipboard.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonCopy_Click(object sender, EventArgs e)
        {
            StringBuilder sb = new StringBuilder();

            foreach (ListViewItem item in ListViewStatusLog.Items)
            {
                // Cells are joined by tabs and each row ends with a newline, so a time cell and a
                // text cell become "time<TAB>text<NEWLINE>".
                for (int i = 0; i < item.SubItems.Count; i++)
                {
                    if (0 != i)
                        sb.Append("\t");

                    sb.Append(item.SubItems[i].Text);
                }

                sb.Append(System.Environment.NewLine);
            }

            // The clipboard needs an STA thread, which the UI thread of Windows Forms provides. It
            // takes no empty text, so an empty log copies nothing.
            if (sb.Length > 0)
                Clipboard.SetText(sb.ToString());
        }

        protected override void Dispose(bool disposing)
        {
            // Nothing in the designer code assigns components, so it can be null here.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ListViewStatusLog = new System.Windows.Forms.ListView();
            this.ColumnHeaderTime = new System.Windows.Forms.ColumnHeader();
            this.ColumnHeaderText = new System.Windows.Forms.ColumnHeader();
            this.ButtonCopy = new System.Windows.Forms.Button();
            this.ButtonClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // ListViewStatusLog
            // 
            this.ListViewStatusLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ListViewStatusLog.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.ColumnHeaderTime,
            this.ColumnHeaderText});
            this.ListViewStatusLog.FullRowSelect = true;
            this.ListViewStatusLog.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.ListViewStatusLog.Location = new System.Drawing.Point(12, 12);
            this.ListViewStatusLog.Name = "ListViewStatusLog";
            this.ListViewStatusLog.Size = new System.Drawing.Size(367, 256);
            this.ListViewStatusLog.TabIndex = 0;
            this.ListViewStatusLog.UseCompatibleStateImageBehavior = false;
            this.ListViewStatusLog.View = System.Windows.Forms.View.Details;
            // 
            // ColumnHeaderTime
            // 
            this.ColumnHeaderTime.Text = "Tid";
            this.ColumnHeaderTime.Width = 122;
            // 
            // ColumnHeaderText
            // 
            this.ColumnHeaderText.Text = "Text";
            this.ColumnHeaderText.Width = 216;
            // 
            // ButtonCopy
            // 
            this.ButtonCopy.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.ButtonCopy.Location = new System.Drawing.Point(223, 275);
            this.ButtonCopy.Name = "ButtonCopy";
            this.ButtonCopy.Size = new System.Drawing.Size(75, 23);
            this.ButtonCopy.TabIndex = 1;
            this.ButtonCopy.Text = "Kopiera";
            this.ButtonCopy.UseVisualStyleBackColor = true;
            this.ButtonCopy.Click += new System.EventHandler(this.ButtonCopy_Click);
            // 
            // ButtonClose
            // 
            this.ButtonClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.ButtonClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.ButtonClose.Location = new System.Drawing.Point(304, 275);
            this.ButtonClose.Name = "ButtonClose";
            this.ButtonClose.Size = new System.Drawing.Size(75, 23);
            this.ButtonClose.TabIndex = 2;
            this.ButtonClose.Text = "Stäng";
            this.ButtonClose.UseVisualStyleBackColor = true;
            this.ButtonClose.Click += new System.EventHandler(this.ButtonClose_Click);
            // 
            // StatusLog
            // 
            this.AcceptButton = this.ButtonClose;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.ButtonClose;
            this.ClientSize = new System.Drawing.Size(391, 310);
            this.Controls.Add(this.ButtonClose);
            this.Controls.Add(this.ButtonCopy);
            this.Controls.Add(this.ListViewStatusLog);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "StatusLog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Meddelandelogg";
            this.ResumeLayout(false);

        }
    }

    /// <summary>
    /// Item for listing in a status log
    /// </summary>
    public class StatusLogItem
    {
        public readonly string Text;
        /// <summary>
        /// Set during construction, so it records when the message was created, not when the log is
        /// opened.
        /// </summary>
        public readonly DateTime Time = DateTime.Now;

        public StatusLogItem(string text)
        {
            Text = text;
        }
    }

}
