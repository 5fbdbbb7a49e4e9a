/*
 * Reads application settings from HKEY_LOCAL_MACHINE. GetAppPath reads an install path value from
 * a fixed key, cuts it at a fixed folder marker and keeps it only if the directory exists.
 * GetRegKeyOpzioni opens the options subkey for writing, creating it when missing, and the other
 * two methods read their values through it: one returns a single image folder, the other splits a
 * semicolon-separated list of additional folders. Each method rethrows any exception it catches.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Collections.Generic;

namespace Utility
{
    /// <summary>
    /// gestisce gli accessi alla registry.
    /// </summary>
    public class RegistryUtility
    {
        /// <summary>
        /// torna il path dell'applicazione, individuato nella registry.
        /// </summary>
        public static String GetAppPath()
        {
            // Stays null when the key or value is missing, the value is empty, or the resulting
            // directory does not exist.
            String appPath = null;
            try
            {
                // The value is only read, so the key is opened read-only.
                RegistryKey rk = Registry.LocalMachine.OpenSubKey("Software\\Teltaza\\MilleCU\\2.0");
                if (rk != null)
                {
                    Object rkValue = rk.GetValue("APPPATH");
                    // The key is closed as soon as the value is read, before any string
                    // processing.
                    rk.Close();
                    if (rkValue != null)
                    {
                        String strValue = rkValue.ToString();
                        if (!String.IsNullOrEmpty(strValue))
                        {
                            //con le versioni Beta si apre un progetto nella cartella di installazione. 
                            //trancio le parti corrispondenti a quella di installazione
                            if (strValue.Contains("MilleCommon2.0"))
                            {
                                // Keeps only the text before the first occurrence of the marker,
                                // so C:\X\marker\y gives C:\X\; a value starting with the marker
                                // gives an empty string, which skips the existence check below.
                                appPath = strValue.Substring(0, strValue.IndexOf("MilleCommon2.0"));
                            }
                            else
                            {
                                appPath = strValue;
                            }
                        }
                    }
                }

                if (!String.IsNullOrEmpty(appPath))
                {
                    //e' necessario elminare un path non esistente
                    if (!Directory.Exists(appPath))
                    {
                        appPath = null;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return appPath;
        }

        /// <summary>
        /// torna la chiave di registry delle opzioni, creandola se manca.
        /// </summary>
        public static RegistryKey GetRegKeyOpzioni()
        {
            try
            {
                RegistryKey hlmSF = Registry.LocalMachine;
                // The parent is opened writable because CreateSubKey on it needs write access; it
                // must already exist.
                RegistryKey rkxMille2sf = hlmSF.OpenSubKey("Software\\Teltaza", true);
                RegistryKey rkx_OPZIONI = hlmSF.OpenSubKey("Software\\Teltaza\\OPZIONI", true);
                if (rkx_OPZIONI == null)
                {
                    // The key returned by CreateSubKey is closed and the subkey reopened, so both
                    // branches return a writable key obtained the same way.
                    rkxMille2sf.CreateSubKey("OPZIONI").Close();
                    rkx_OPZIONI = hlmSF.OpenSubKey("Software\\Teltaza\\OPZIONI", true);
                }
                rkxMille2sf.Close();
                // The parent is closed here, and the caller owns the returned key and has to close
                // it.
                return rkx_OPZIONI;
            }
            catch (Exception ex)
            {
                throw ex;
            }            
        }

        /// <summary>
        /// ritorna la cartella di picture principale.
        /// </summary>
        public static String GetMainImagePathFromRegistry()
        {
            // An absent value leaves this empty string as the result.
            String strPath = "";
            try
            {
                RegistryKey opzioni = RegistryUtility.GetRegKeyOpzioni();
                Object value = opzioni.GetValue("FotogrammiRaggiUNO");
                // The options key is closed right after the single read.
                opzioni.Close();

                if (value != null)
                {
                    strPath = value.ToString();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return strPath;
        }

        /// <summary>
        /// ritorna il set di cartelle di immagini additional.
        /// </summary>
        public static List<string> ImageAdditionalPaths()
        {
            List<string> ImageAdditionalPath = new List<string>();
            try
            {
                Object value = RegistryUtility.GetRegKeyOpzioni().GetValue("ImageAdditionalPath");
                
                if (value != null)
                {
                    string valoreReg = value.ToString();
                    if (!string.IsNullOrWhiteSpace(valoreReg))
                    {
                        //controllo se ho multipli path
                        while (valoreReg.Contains(";"))
                        {
                            String path = valoreReg.Substring(0, valoreReg.IndexOf(";"));
                            ImageAdditionalPath.Add(path.ToUpperInvariant());
                            valoreReg = valoreReg.Substring(valoreReg.IndexOf(";") + 1);
                        }

                        // Only a non-empty remainder is added, so a trailing semicolon adds no
                        // empty entry.
                        if (valoreReg.Length > 0)
                        {
                            ImageAdditionalPath.Add(valoreReg.ToUpperInvariant());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
                        
            return ImageAdditionalPath;
        }
    }
}
