/*
 * An error dialog for text that may hold HTML. ContainsHtmlCode lets a caller choose this dialog,
 * and the constructor turns the HTML into plain text for the borderless read-only upper box, with
 * the details in the scrolling lower box. Copy puts both texts on the clipboard, separated by a
 * blank line, and OK is both the accept and the cancel button.
 */
using System;
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace FensaRix.Selvovan.Reader
{
    /// <summary>
    /// Error dialog for messages that hold HTML, such as a server's error page. The HTML text is
    /// shown as plain text above the scrolling details, which can be copied to the clipboard for
    /// a report.
    /// </summary>
    public class HtmlErrorWarning : System.Windows.Forms.Form
    {
        private System.Windows.Forms.TextBox TextBoxMessage;
        private System.Windows.Forms.TextBox TextBoxDetails;
        private System.Windows.Forms.Button ButtonCopy;
        private System.Windows.Forms.Button ButtonOK;

        public HtmlErrorWarning(string title, string htmlText, string details)
        {
            InitializeComponent();

            this.Text = title;
            this.TextBoxMessage.Text = HtmlToText(htmlText);
            this.TextBoxDetails.Text = details;
            this.ButtonCopy.Text = StringResources.LoadString("FormHtmlErrorCopyMessage");
            this.ButtonOK.Text = StringResources.LoadString("FormHtmlErrorOK");
            this.ActiveControl = this.ButtonOK;
        }

        /// <summary>
        /// True when the text holds an html, head or body tag, as error pages do. Null is no HTML.
        /// </summary>
        public static bool ContainsHtmlCode(string text)
        {
            if (text == null)
            {
                return false;
            }

            // The tag name must be followed by whitespace or '>', so '<body>' and '<HTML lang=x>'
            // match, while '<bodyx>' and a lone '</body>' do not.
            return Regex.IsMatch(text, @"<\s*(html|head|body)[\s>]", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Paragraphs and line breaks become new lines, other tags are dropped and entities
        /// decoded.
        /// </summary>
        private static string HtmlToText(string html)
        {
            if (html == null)
            {
                return "";
            }

            // Example: 'a<br/>b</p>c' becomes a, b and c on three lines; opening <p> tags are not
            // breaks and are dropped by the next step.
            string text = Regex.Replace(html, @"<\s*(/p|br\s*/?)\s*>", Environment.NewLine, RegexOptions.IgnoreCase);
            // A '<' with no later '>' stays in the text.
            text = Regex.Replace(text, @"<[^>]*>", "");
            // Decoding comes last, so '&lt;b&gt;' shows as the text <b> instead of being stripped
            // as a tag.
            return WebUtility.HtmlDecode(text).Trim();
        }

        private void ButtonCopy_Click(object sender, EventArgs e)
        {
            try
            {
                // Any clipboard failure is swallowed: nothing is copied and the dialog stays open.
                Clipboard.SetText(this.TextBoxMessage.Text + Environment.NewLine + Environment.NewLine + this.TextBoxDetails.Text);
            }
            catch (Exception)
            {
            }
        }

        private void InitializeComponent()
        {
            this.TextBoxMessage = new System.Windows.Forms.TextBox();
            this.TextBoxDetails = new System.Windows.Forms.TextBox();
            this.ButtonCopy = new System.Windows.Forms.Button();
            this.ButtonOK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // TextBoxMessage
            // 
            this.TextBoxMessage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.TextBoxMessage.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.TextBoxMessage.Location = new System.Drawing.Point(12, 12);
            this.TextBoxMessage.Multiline = true;
            this.TextBoxMessage.Name = "TextBoxMessage";
            this.TextBoxMessage.ReadOnly = true;
            this.TextBoxMessage.Size = new System.Drawing.Size(460, 110);
            this.TextBoxMessage.TabIndex = 0;
            this.TextBoxMessage.TabStop = false;
            // 
            // TextBoxDetails
            // 
            this.TextBoxDetails.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.TextBoxDetails.Location = new System.Drawing.Point(12, 128);
            this.TextBoxDetails.Multiline = true;
            this.TextBoxDetails.Name = "TextBoxDetails";
            this.TextBoxDetails.ReadOnly = true;
            this.TextBoxDetails.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.TextBoxDetails.Size = new System.Drawing.Size(460, 160);
            this.TextBoxDetails.TabIndex = 1;
            this.TextBoxDetails.WordWrap = false;
            // 
            // ButtonCopy
            // 
            this.ButtonCopy.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.ButtonCopy.Location = new System.Drawing.Point(256, 296);
            this.ButtonCopy.Name = "ButtonCopy";
            this.ButtonCopy.Size = new System.Drawing.Size(130, 23);
            this.ButtonCopy.TabIndex = 2;
            this.ButtonCopy.Text = "Kopiera";
            this.ButtonCopy.Click += new System.EventHandler(this.ButtonCopy_Click);
            // 
            // ButtonOK
            // 
            this.ButtonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.ButtonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.ButtonOK.Location = new System.Drawing.Point(397, 296);
            this.ButtonOK.Name = "ButtonOK";
            this.ButtonOK.Size = new System.Drawing.Size(75, 23);
            this.ButtonOK.TabIndex = 3;
            this.ButtonOK.Text = "OK";
            // 
            // HtmlErrorWarning
            // 
            this.AcceptButton = this.ButtonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.ButtonOK;
            this.ClientSize = new System.Drawing.Size(484, 331);
            this.Controls.Add(this.TextBoxMessage);
            this.Controls.Add(this.TextBoxDetails);
            this.Controls.Add(this.ButtonCopy);
            this.Controls.Add(this.ButtonOK);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "HtmlErrorWarning";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Fel";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
