using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
using Utility;
using Eu.Dedalus.MilleCommons.Beans;
namespace zyG4yqriu2V2J6vUUq {
	internal class cKIVsfoWahgYAruAjH : System.Windows.Forms.NativeWindow
	{
		[DllImport("user32.dll", EntryPoint = "RegisterWindowMessage", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		private static extern uint RegisterWindowMessage(string message);

		private Utility.DeviceVolumeMonitor monitor;
		private uint messageId;

		public cKIVsfoWahgYAruAjH(Utility.DeviceVolumeMonitor a)
		{
			rSg4t7YDJy2b8BUwb8F.fAVk9dYx2fyJpSJe0L9.XIOOdANx12();

			// Store the context.
			monitor = a;
		}

		protected override void WndProc(ref System.Windows.Forms.Message a)
		{
			// Listen for operating system messages.
			base.WndProc(ref a);
			// The message id is registered lazily on the first message this window receives; while
			// it is still 0 no message can match, so that first message is never forwarded.
			if (messageId == 0)
			{
				messageId = RegisterWindowMessage(qDAkeNib5Wj0RugqrVN.vifW6Dijw3PMlMadb3W.xuci4rQSG4(0x1F626B50 ^ 0x1F6269B4));
			}
			if (a.Msg == (int)messageId)
			{
				// WParam is narrowed to int before being passed on with false.
				monitor.sY63N14wX(false, (int)a.WParam);
			}
		}
	}
}
