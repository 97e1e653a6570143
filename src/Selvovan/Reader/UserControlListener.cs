namespace FensaRix.Selvovan.Reader
{
	using System.Security.Permissions;
	using System.Windows.Forms;

	/// <summary>
	/// This class listens to events to userinput, e.g. mouse clicks, mouse wheel and keyboard input.
	/// If such an event is found the auto hiding of the main window is stopped.
	/// </summary>
	internal class UserControlListener : IMessageFilter
	{
		private const int WM_LBUTTONDOWN = 0x0201; // Left button down
		private const int WM_RBUTTONDOWN = 0x0204; // Right button down
		private const int WM_MBUTTONDOWN = 0x0207; // Middle button down
		private const int WM_MOUSEWHEEL = 0x020A; // Wheel button up or down
		private const int WM_KEYDOWN = 0x0100; // Keyboard inputs

		private readonly MainForm MasterForm;

		public UserControlListener(MainForm form)
		{
			this.MasterForm = form;
		}

		[SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
		public bool PreFilterMessage(ref Message m)
		{
			// Only press events count; button releases and mouse moves are not listed, so hovering
			// alone never stops auto hiding.
			if (m.Msg == WM_KEYDOWN || m.Msg == WM_LBUTTONDOWN || m.Msg == WM_RBUTTONDOWN || m.Msg == WM_MBUTTONDOWN || m.Msg == WM_MOUSEWHEEL) {
				this.MasterForm.StopAutoHiding();
			}

			// Returning false lets every message, including these, continue to its control, so
			// watching input never swallows a click or key.
			return false;
		}
	}
}
