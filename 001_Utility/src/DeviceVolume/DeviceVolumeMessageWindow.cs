/*
 * Receives Windows messages and forwards one registered message to a volume monitor. WndProc lets
 * the base class handle each message first, registers the message id if it is still zero, then
 * hands matching messages to the monitor.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
using Utility;
using Eu.Dedalus.MilleCommons.Beans;
namespace DeviceVolume {
	internal class DeviceVolumeMessageWindow : System.Windows.Forms.NativeWindow
	{
		[DllImport("user32.dll", EntryPoint = "RegisterWindowMessage", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		private static extern uint RegisterWindowMessage(string message);

		private Utility.DeviceVolumeMonitor monitor;
		/// <summary>
		/// Zero means not yet registered; because RegisterWindowMessage returns zero on failure,
		/// registration is retried on the next message.
		/// </summary>
		private uint messageId;

		public DeviceVolumeMessageWindow(Utility.DeviceVolumeMonitor volumeMonitor)
		{
			rSg4t7YDJy2b8BUwb8F.fAVk9dYx2fyJpSJe0L9.XIOOdANx12();

			// Store the context.
			monitor = volumeMonitor;
		}

		protected override void WndProc(ref System.Windows.Forms.Message m)
		{
			// Listen for operating system messages.
			base.WndProc(ref m);
			// The message id is registered lazily, on the first message this window receives.
			if (messageId == 0)
			{
				messageId = RegisterWindowMessage(qDAkeNib5Wj0RugqrVN.vifW6Dijw3PMlMadb3W.xuci4rQSG4(0x1F626B50 ^ 0x1F6269B4));
			}
			if (m.Msg == (int)messageId)
			{
				// WParam is passed as an int, with false as the first argument.
				monitor.OnVolumeMessage(false, (int)m.WParam);
			}
		}
	}
}
