/*
 * Forwards one registered window message to the volume monitor, registering the message on first
 * use.
 */
using System.Windows.Forms;

namespace DeviceVolume
{
    internal class DeviceMessageWindow : NativeWindow
    {
        private Utility.DeviceVolumeMonitor monitor;
        private uint registeredMessage;

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "RegisterWindowMessage", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        private static extern uint RegisterWindowMessage(string messageName);

        public DeviceMessageWindow(Utility.DeviceVolumeMonitor monitor)
        {
            this.monitor = monitor;
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // Registration is deferred until the first message arrives; a zero result means
            // registration failed, so it is retried on the next message.
            if (registeredMessage == 0)
            {
                registeredMessage = RegisterWindowMessage(StringDecoder.EncodedStringTable.GA3yq8Ex9D(741541304 ^ 741539946));
            }

            if (m.Msg == (int)registeredMessage)
            {
                // Passes WParam, cast to int, as the monitor's value.
                monitor.OnVolumeMessage(false, (int)m.WParam);
            }
        }
    }
}
