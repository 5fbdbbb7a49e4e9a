/*
 * Wraps native MilleApi.dll entry points and reads registry flags under HKLM that switch optional
 * modes on. Most native functions take an integer handle h, and API_RRS_New returns an int. The
 * three static checks each fall back to "off" when the key or value is missing or cannot be read.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Utility {
    public class RSS_API {
        public enum status_embedded_RRS : int { errore = -1, attivo = 0, in_corso = 1, disabilitato = 2 };

        [DllImport("MilleApi.dll")]
        public static extern int API_RRS_GetInfo(int h);
        [DllImport("MilleApi.dll")]
        public static extern int API_RRS_New();
        [DllImport("MilleApi.dll")]
        public static extern void API_RRS_Delete(int h);
        [DllImport("MilleApi.dll")]
        public static extern void API_RRS_start_allinea(int h, int tipo_server, string sUserId, string sPwd, string sIpAddress, string sRpc, string sR);
        [DllImport("MilleApi.dll")]
        public static extern void API_RRS_SetFilterBallonTip(int h, int filter);
        [DllImport("MilleApi.dll")]
        public static extern int API_IsServerListen(int cooperativa, string Prot, string Address, string EndPoint, string sUsr, string sPwd);

        public static Boolean IsExtendedEnabled() {
            Boolean bExtendedEnable = false;
            try {
                // CreateSubKey opens the key writable and creates it if it is absent, so it needs
                // write access to HKLM; any failure is swallowed and the result stays false, as it
                // does when the value is missing and defaults to "0".
                using (RegistryKey keyAcqRicService = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\Millennium-Teltaza\\Gestore_Invio_Ricezione")) {
                    bExtendedEnable = keyAcqRicService.GetValue("Millewin_Extended_Enable", "0").ToString() == "1";
                    keyAcqRicService.Close();
                }
            }
            catch {
            }
            return bExtendedEnable;
        }

        // Modalita portatile
        public static bool ModalitaPortatileAttiva() {
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine;
            // Opened read-only; if the key is missing, subKey is null, the next call throws, and
            // the flag stays "no".
            Microsoft.Win32.RegistryKey subKey = key.OpenSubKey(@"SOFTWARE\Millennium-Teltaza");
            string flag = "no";
            try {
                // A missing value makes ToString throw on null, so flag stays "no"; any other
                // text, such as "si", counts as active after lowercasing.
                flag = subKey.GetValue("PRC_modalità_portatile").ToString().ToLower();
            }
            catch (Exception) {
            }
            subKey?.Close();

            return flag != "no";
        }

        // Localrrs
        public static bool LocalRssAttiva() {
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine;
            Microsoft.Win32.RegistryKey subKey = key.OpenSubKey(@"SOFTWARE\Millennium-Teltaza");
            string flag = "0";
            try {
                // Only a value that reads "1" enables it, whether stored as a string or as a
                // DWORD, since ToString turns the DWORD 1 into "1".
                flag = subKey.GetValue("localrrs").ToString().ToLower();
            }
            catch (Exception) {
            }
            subKey?.Close();

            return flag == "1";
        }
    }
}
