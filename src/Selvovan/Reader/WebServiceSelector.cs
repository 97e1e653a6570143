/*
 * Shows the built-in and user-added web servers, lets the user add, edit or remove the added ones,
 * and picks the active server. The list view holds ServerManager.DefaultWebServices first and
 * ExtraWebServices after them. A row's index therefore tells its kind: any index below the default
 * count is a built-in entry and cannot be edited or removed. Edits change only the list until OK,
 * which rewrites the manager's extra services from the rows and saves them together with the
 * selection. Cancel closes without touching the manager.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace FensaRix.Selvovan.Reader
{
	public class WebServiceSelector : System.Windows.Forms.Form
	{
		protected ServerManager ServerManager;

		private System.Windows.Forms.Button ButtonOK;
		private System.Windows.Forms.ListView ListViewWebServices;
		private System.Windows.Forms.ColumnHeader ColumnHeaderServer;
		private System.Windows.Forms.Button ButtonCancel;
		private System.Windows.Forms.Button ButtonAdd;
		private System.Windows.Forms.Button ButtonDelete;

		private System.ComponentModel.IContainer components;

		/// <summary>
		/// UpdateServerList must run after ServerManager is set, since it reads the manager's lists
		/// and current selection.
		/// </summary>
		public WebServiceSelector(ServerManager manager)
		{
			// Required for Windows Form Designer support
			InitializeComponent();

			// Add localized texts
			this.Text = StringResources.LoadString("FormWebServiceSelectorHeader");
			this.ButtonOK.Text = StringResources.LoadString("FormWebServiceSelectorOk");
			this.ButtonCancel.Text = StringResources.LoadString("FormWebServiceSelectorCancel");
			this.ButtonAdd.Text = StringResources.LoadString("FormWebServiceSelectorAddServer");
			this.ButtonDelete.Text = StringResources.LoadString("FormWebServiceSelectorRemoveServer");
			this.ListViewWebServices.Columns[0].Text = StringResources.LoadString("FormWebServiceSelectorColumnServer");

			// Set server list
			this.ServerManager = manager;

			// Update list
			UpdateServerList();
		}

		private void ButtonCancel_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		private void ButtonOK_Click(object sender, System.EventArgs e)
		{
            // Extras are cleared and then re-added from the rows in display order, so additions,
            // edits and removals all take effect together. With 2 defaults and 5 rows, the loop
            // saves rows 2, 3 and 4.
            this.ServerManager.RemoveAllExtraServices();
			// Save all extra web services
            for (int i = this.ServerManager.DefaultWebServices.Length; i < ListViewWebServices.Items.Count; i++)
			{
				ListViewItem item = ListViewWebServices.Items[i];
				this.ServerManager.AddExtraService((ServerManagerItem)item.Tag);
			}

			// Save all settings
			this.ServerManager.SaveExtraServers();
			// With no row selected, the choice is left to EnsureSelectedServerExists before it is
			// saved.
			if (ListViewWebServices.SelectedItems.Count > 0)
				this.ServerManager.SelectedItem = (ServerManagerItem)ListViewWebServices.SelectedItems[0].Tag;
			else
				this.ServerManager.EnsureSelectedServerExists();
			this.ServerManager.SaveSelectedServer();
		
			Close();
		}

		private void ButtonAdd_Click(object sender, System.EventArgs e)
		{
			// Show the add web service dialog
			WebServiceSelectorAddServer dlg = new WebServiceSelectorAddServer(this);
			if (dlg.ShowDialog(this) == DialogResult.OK)
			{
				// Add the new service
				ServerManagerItem item = new ServerManagerItem(dlg.ServerAddress, dlg.ServerName, dlg.ServerType);
                // The new row is appended at the end, inside the extra range that OK saves.
                ListViewItem lvItem = new ListViewItem(item.WebServiceName);
				lvItem.Tag = item;
				lvItem.ToolTipText = item.WebServiceUrl + " (" + GetServerTypeName(item.ServerType) + ")";
				lvItem.Selected = true;
				ListViewWebServices.Items.Add(lvItem);
			}
		}

		/// <summary>
		/// True only when a row is selected and its index is at or past the default count. With 2
		/// defaults, index 1 gives false and index 2 gives true. MultiSelect is off, so
		/// SelectedItems[0] is the only selection.
		/// </summary>
		bool ExtraWebServiceIsSelected
		{
			get
			{
				if (ListViewWebServices.SelectedItems.Count > 0)
				{
					// Is this a default web service?
					if (ListViewWebServices.SelectedItems[0].Index < this.ServerManager.DefaultWebServices.Length)
						return false;
					else
						return true;
				}

				// No service selected
				return false;
			}
		}

		private void ButtonDelete_Click(object sender, System.EventArgs e)
		{
			if (ExtraWebServiceIsSelected)
				ListViewWebServices.Items.Remove(ListViewWebServices.SelectedItems[0]);
		}

		/// <summary>
		/// Keeps Delete enabled only for added servers, matching the guard in ButtonDelete_Click.
		/// </summary>
		private void ListViewWebServices_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (ExtraWebServiceIsSelected)
				ButtonDelete.Enabled = true;
			else
				ButtonDelete.Enabled = false;
		}

		/// <summary>
		/// Rebuilds the rows from the manager and selects the row whose item equals SelectedItem by
		/// ==. When several rows match, the last one wins; when none matches, nothing is selected.
		/// </summary>
		private void UpdateServerList()
		{
			// Clear
			ListViewWebServices.Items.Clear();

			// Default web services
			ListViewItem selected = null;
			foreach (ServerManagerItem item in this.ServerManager.DefaultWebServices)
			{
				ListViewItem lvItem = new ListViewItem(item.WebServiceName);
				lvItem.Tag = item;
				lvItem.ToolTipText = item.WebServiceUrl + " (" + GetServerTypeName(item.ServerType) + ")";
				if (item == this.ServerManager.SelectedItem)
					selected = lvItem;
				ListViewWebServices.Items.Add(lvItem);
			}

			// User added web services
			foreach (ServerManagerItem item in this.ServerManager.ExtraWebServices)
			{
				ListViewItem lvItem = new ListViewItem(item.WebServiceName);
				lvItem.Tag = item;
				lvItem.ToolTipText = item.WebServiceUrl + " (" + GetServerTypeName(item.ServerType) + ")";
				if (item == this.ServerManager.SelectedItem)
					selected = lvItem;
				ListViewWebServices.Items.Add(lvItem);
			}

			// Set focus on wanted ListViewItem
			if (selected != null)
			{
				ListViewWebServices.FocusedItem = selected;
				selected.Selected = true;
				ListViewWebServices.EnsureVisible(selected.Index);
			}
		}


		/// <summary>
		/// Returns false if creating the proxy or assigning its Url throws; no request is sent to
		/// the address.
		/// </summary>
		public static bool CheckUrlValidity(string url)
		{
			try
			{
                SisCardReaderService.CardReaderService cardReaderService = new SisCardReaderService.CardReaderService();
                cardReaderService.Url = url;
			}
			catch
			{ 
				return false;
			}

			return true;
		}

		/// <summary>
		/// Uses exact, case-sensitive equality against every row's text, built-in rows included.
		/// </summary>
		public bool IsServiceNameUsed(string name)
		{
			foreach (ListViewItem item in ListViewWebServices.Items)
			{
				if (item.Text.Equals(name))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Unknown types give an empty string, so their tooltips end in " ()".
		/// </summary>
		public string GetServerTypeName(SisServerType type)
		{
			switch (type)
			{
				case SisServerType.Sis2:
					return StringResources.LoadString("FormWebServiceSelectorAddServerTypeSis2");
				case SisServerType.Sis2AD:
					return StringResources.LoadString("FormWebServiceSelectorAddServerTypeSis2AD");
			}

			// Unknown type
			return "";
		}

		private void ListViewWebServices_DoubleClick(object sender, System.EventArgs e)
		{
			if (!ExtraWebServiceIsSelected)
				return;

			// Show the edit dialog
			WebServiceSelectorAddServer dlg = new WebServiceSelectorAddServer(this);
			// The index is kept so the edited item replaces the original at the same position,
			// staying in the extra range.
			int index = ListViewWebServices.SelectedItems[0].Index;
			dlg.WebServiceSelectorSetUpdateValues((ServerManagerItem)ListViewWebServices.SelectedItems[0].Tag);
			if (dlg.ShowDialog(this) == DialogResult.OK)
			{
				// Replace the edited service
				ServerManagerItem item = new ServerManagerItem(dlg.ServerAddress, dlg.ServerName, dlg.ServerType);
				ListViewItem lvItem = new ListViewItem(item.WebServiceName);
				lvItem.Tag = item;
				lvItem.ToolTipText = item.WebServiceUrl + " (" + GetServerTypeName(item.ServerType) + ")";
				lvItem.Selected = true;
				ListViewWebServices.Items.RemoveAt(index);
				ListViewWebServices.Items.Insert(index, lvItem);
			}
		}

		/// <summary>
		/// Scrolls to the selection again once the form is on screen.
		/// </summary>
		private void WebServiceSelector_Shown(object sender, System.EventArgs e)
		{
			if (ListViewWebServices.SelectedItems.Count > 0)
				ListViewWebServices.EnsureVisible(ListViewWebServices.SelectedItems[0].Index);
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
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WebServiceSelector));
            this.ButtonOK = new System.Windows.Forms.Button();
            this.ListViewWebServices = new System.Windows.Forms.ListView();
            this.ColumnHeaderServer = new System.Windows.Forms.ColumnHeader();
            this.ButtonCancel = new System.Windows.Forms.Button();
            this.ButtonAdd = new System.Windows.Forms.Button();
            this.ButtonDelete = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // ButtonOK
            // 
            this.ButtonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.ButtonOK.Location = new System.Drawing.Point(281, 205);
            this.ButtonOK.Name = "ButtonOK";
            this.ButtonOK.Size = new System.Drawing.Size(75, 23);
            this.ButtonOK.TabIndex = 4;
            this.ButtonOK.Text = "OK";
            this.ButtonOK.UseVisualStyleBackColor = true;
            this.ButtonOK.Click += new System.EventHandler(this.ButtonOK_Click);
            // 
            // ListViewWebServices
            // 
            this.ListViewWebServices.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ListViewWebServices.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.ColumnHeaderServer});
            this.ListViewWebServices.FullRowSelect = true;
            this.ListViewWebServices.HideSelection = false;
            this.ListViewWebServices.Location = new System.Drawing.Point(12, 12);
            this.ListViewWebServices.MultiSelect = false;
            this.ListViewWebServices.Name = "ListViewWebServices";
            this.ListViewWebServices.ShowItemToolTips = true;
            this.ListViewWebServices.Size = new System.Drawing.Size(344, 187);
            this.ListViewWebServices.TabIndex = 0;
            this.ListViewWebServices.UseCompatibleStateImageBehavior = false;
            this.ListViewWebServices.View = System.Windows.Forms.View.Details;
            this.ListViewWebServices.SelectedIndexChanged += new System.EventHandler(this.ListViewWebServices_SelectedIndexChanged);
            this.ListViewWebServices.DoubleClick += new System.EventHandler(this.ListViewWebServices_DoubleClick);
            // 
            // ColumnHeaderServer
            // 
            this.ColumnHeaderServer.Text = "Server";
            this.ColumnHeaderServer.Width = 316;
            // 
            // ButtonCancel
            // 
            this.ButtonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.ButtonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.ButtonCancel.Location = new System.Drawing.Point(200, 205);
            this.ButtonCancel.Name = "ButtonCancel";
            this.ButtonCancel.Size = new System.Drawing.Size(75, 23);
            this.ButtonCancel.TabIndex = 3;
            this.ButtonCancel.Text = "Avbryt";
            this.ButtonCancel.UseVisualStyleBackColor = true;
            this.ButtonCancel.Click += new System.EventHandler(this.ButtonCancel_Click);
            // 
            // ButtonAdd
            // 
            this.ButtonAdd.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.ButtonAdd.Location = new System.Drawing.Point(12, 205);
            this.ButtonAdd.Name = "ButtonAdd";
            this.ButtonAdd.Size = new System.Drawing.Size(75, 23);
            this.ButtonAdd.TabIndex = 1;
            this.ButtonAdd.Text = "Lägg till...";
            this.ButtonAdd.UseVisualStyleBackColor = true;
            this.ButtonAdd.Click += new System.EventHandler(this.ButtonAdd_Click);
            // 
            // ButtonDelete
            // 
            this.ButtonDelete.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.ButtonDelete.Enabled = false;
            this.ButtonDelete.Location = new System.Drawing.Point(93, 205);
            this.ButtonDelete.Name = "ButtonDelete";
            this.ButtonDelete.Size = new System.Drawing.Size(75, 23);
            this.ButtonDelete.TabIndex = 2;
            this.ButtonDelete.Text = "Ta bort";
            this.ButtonDelete.UseVisualStyleBackColor = true;
            this.ButtonDelete.Click += new System.EventHandler(this.ButtonDelete_Click);
            // 
            // WebServiceSelector
            // 
            this.AcceptButton = this.ButtonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.ButtonCancel;
            this.ClientSize = new System.Drawing.Size(368, 236);
            this.Controls.Add(this.ButtonDelete);
            this.Controls.Add(this.ButtonAdd);
            this.Controls.Add(this.ButtonCancel);
            this.Controls.Add(this.ListViewWebServices);
            this.Controls.Add(this.ButtonOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WebServiceSelector";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Välj server";
            this.Shown += new System.EventHandler(this.WebServiceSelector_Shown);
            this.ResumeLayout(false);

		}
		#endregion
    }
}
