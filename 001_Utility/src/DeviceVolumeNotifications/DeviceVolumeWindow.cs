/*
 * Receives a system-wide registered window message and passes its WParam, cast to int, to the
 * volume monitor given at construction.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DeviceVolumeNotifications
{
    class DeviceVolumeWindow : NativeWindow
    {
        private Utility.DeviceVolumeMonitor monitor = null;
        /// <summary>
        /// Zero means not yet registered, because RegisterWindowMessage returns zero only on
        /// failure.
        /// </summary>
        private uint volumeMessageId;

        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessage", CharSet = CharSet.Auto, SetLastError = true)]
        static extern uint RegisterWindowMessage(string lpString);

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // The message id is registered lazily, on the first message.
            if (volumeMessageId == 0)
                volumeMessageId = RegisterWindowMessage("VolumeWindowMessage");

            // Any window registering the same string gets this same id, so other processes can
            // post it.
            if (m.Msg == volumeMessageId)
            {
                // The first argument is always false here.
                monitor.OnVolumeMessage(false, (int)m.WParam);
            }
        }
        public DeviceVolumeWindow(Utility.DeviceVolumeMonitor nvmonitor)
        {
            this.monitor = nvmonitor;

        }
    }
}
