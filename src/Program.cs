/*
 * Removes the registration and files of a COM component from a Windows machine by deleting a fixed
 * list of registry keys and then its DLL and INF files. Main drives everything in order: registry
 * first, then files, with each removal handed to DeleteRegistryKey or DeleteFile. Both helpers
 * check that the target exists, log every attempt through Log and swallow failures, so one missing
 * or locked item never stops the rest. The only state shared between the two phases is the local
 * is64bitOS flag, which picks the 32- or 64-bit install folder for both the registry and the file
 * steps.
 */
using System;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;

namespace AX2Uninstall
{
    class Program
    {
        /// <summary>
        /// Takes no arguments and asks for no confirmation; every step runs once, top to bottom,
        /// and the program exits when done.
        /// </summary>
        static void Main(string[] args)
        {
            Console.Title = "AX2 Uninstall";
            Log("AX2 Uninstall Started.");

            #region Registry
            // Each ProgID is removed both through HKEY_CLASSES_ROOT and through
            // HKLM\SOFTWARE\Classes, because the root is a merged view over machine and per-user
            // classes and a key may exist in only one of them.
            DeleteRegistryKey(Registry.ClassesRoot, @"ax2.ax2");
            DeleteRegistryKey(Registry.ClassesRoot, @"ax2.ax2.21");
            DeleteRegistryKey(Registry.ClassesRoot, @"ax2.ax2.28");
            DeleteRegistryKey(Registry.ClassesRoot, @"ax2.ax2.31");
            DeleteRegistryKey(Registry.ClassesRoot, @"ax2.ax2.32");
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Classes\ax2.ax2");
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Classes\ax2.ax2.21");
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Classes\ax2.ax2.28");
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Classes\ax2.ax2.31");
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Classes\ax2.ax2.32");
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Classes\CLSID\{A37D61CF-622A-4775-955E-492A0616D75F}");
            DeleteRegistryKey(Registry.ClassesRoot, @"CLSID\{A37D61CF-622A-4775-955E-492A0616D75F}");

            // Detects a 64-bit system by the presence of the x86 program folder; e.g. when
            // C:\Program Files (x86)\ exists, the Wow6432Node ModuleUsage key and the x86 install
            // folder are targeted, otherwise the plain paths are.
            bool is64bitOS=Directory.Exists(@"C:\Program Files (x86)\");
            // Wow6432Node keys hold the registration seen by 32-bit processes on a 64-bit system;
            // on a 32-bit system they are absent and the call only logs.
            DeleteRegistryKey(Registry.ClassesRoot, @"Wow6432Node\CLSID\{A37D61CF-622A-4775-955E-492A0616D75F}");
            // These per-user entries are removed only for the account running the program.
            DeleteRegistryKey(Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Ext\Settings\{A37D61CF-622A-4775-955E-492A0616D75F}");
            DeleteRegistryKey(Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Ext\Stats\{A37D61CF-622A-4775-955E-492A0616D75F}");

			// The same type library and AppID entries are deleted under every classes path and
			// 32-bit view a registration could have been written to.
			DeleteRegistryKey(Registry.ClassesRoot, @"AppID\{3B2994A4-8079-42CB-A472-BA99E1A9CF37}");
			DeleteRegistryKey(Registry.ClassesRoot, @"AppID\ax2.dll");
            DeleteRegistryKey(Registry.ClassesRoot, @"TypeLib\{3B2994A4-8079-42CB-A472-BA99E1A9CF37}");
			DeleteRegistryKey(Registry.ClassesRoot, @"Wow6432Node\AppID\{3B2994A4-8079-42CB-A472-BA99E1A9CF37}");
            DeleteRegistryKey(Registry.ClassesRoot, @"Wow6432Node\AppID\ax2.dll");
            DeleteRegistryKey(Registry.ClassesRoot, @"Wow6432Node\TypeLib\{3B2994A4-8079-42CB-A472-BA99E1A9CF37}");
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Classes\AppID\{3B2994A4-8079-42CB-A472-BA99E1A9CF37}");
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Classes\AppID\ax2.dll");
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Classes\TypeLib\{3B2994A4-8079-42CB-A472-BA99E1A9CF37}");
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Classes\Wow6432Node\AppID\{3B2994A4-8079-42CB-A472-BA99E1A9CF37}");
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Classes\Wow6432Node\AppID\ax2.dll");
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Classes\Wow6432Node\TypeLib\{3B2994A4-8079-42CB-A472-BA99E1A9CF37}");
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Wow6432Node\Classes\AppID\{3B2994A4-8079-42CB-A472-BA99E1A9CF37}");
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Wow6432Node\Classes\TypeLib\{3B2994A4-8079-42CB-A472-BA99E1A9CF37}");
            if (is64bitOS)
            {
                DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\ModuleUsage\C:/Program Files (x86)/Telvovio/ax2.dll");
            }
            else
            {
                DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\ModuleUsage\C:/Program Files/Telvovio/ax2.dll");
            }
            // Download records are cleared in both the native and 32-bit views regardless of
            // is64bitOS.
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Microsoft\Code Store Database\Distribution Units\{A37D61CF-622A-4775-955E-492A0616D75F}");
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\ModuleUsage\C:/Windows/Downloaded Program Files/ax2.dll");
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Wow6432Node\Microsoft\Code Store Database\Distribution Units\{A37D61CF-622A-4775-955E-492A0616D75F}");
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\ModuleUsage\C:/Windows/Downloaded Program Files/ax2.dll");
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Classes\Wow6432Node\CLSID\{A37D61CF-622A-4775-955E-492A0616D75F}");
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Wow6432Node\Classes\CLSID\{A37D61CF-622A-4775-955E-492A0616D75F}");

            // The first argument is the form used under the Installer keys and the second the form
            // placed between braces under the Uninstall keys.
            DeleteRegistryForGuids("52A3338AFF844114A8230D8177F97CC2", "A8333A25-48FF-4114-8A32-D018779FC72C");
            #endregion

            #region Files
            if (is64bitOS) DeleteAX2Dll(@"C:\Program Files (x86)\Telvovio\"); else DeleteAX2Dll(@"C:\Program Files\Telvovio\");

            // Only the first Windows folder found is cleaned; when C:\Windows\ exists, C:\WINNT\
            // is never checked.
            if (Directory.Exists(@"C:\Windows\"))
            {
                DeleteAX2Dll(@"C:\Windows\Downloaded Program Files\");
                DeleteFile(@"C:\Windows\Downloaded Program Files\ax2.inf");
            }
            else if (Directory.Exists(@"C:\WINNT\"))
            {
                DeleteAX2Dll(@"C:\WINNT\Downloaded Program Files\");
                DeleteFile(@"C:\WINNT\Downloaded Program Files\ax2.inf");
            }
            #endregion

            Log("AX2 Uninstall Done.");
        }

        /// <summary>
        /// This removes the Windows Installer product, feature, component and Uninstall records, so
        /// the plug-in no longer shows as installed. packedProductCode must be given without
        /// braces, and productCode without braces or hyphens added.
        /// </summary>
        static void DeleteRegistryForGuids(string packedProductCode, string productCode)
        {
            DeleteRegistryKey(Registry.ClassesRoot, @"Installer\Features\" + packedProductCode);
            DeleteRegistryKey(Registry.ClassesRoot, @"Installer\Products\" + packedProductCode);
            DeleteRegistryKey(Registry.ClassesRoot, @"Installer\UpgradeCodes\" + packedProductCode);
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Classes\Installer\Features\" + packedProductCode);
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Classes\Installer\Products\" + packedProductCode);
            // Braces are added here, so productCode must be passed without them.
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{"+productCode+"}");
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{"+productCode+"}");
            // These keys sit under the user data of the LocalSystem account (S-1-5-18).
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components\93472AE4452C39C4992F9705D851296C\" + packedProductCode);
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components\" + packedProductCode);
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\" + packedProductCode);
        }

        /// <summary>
        /// Checks that the key exists before deleting its whole tree, so a missing key only
        /// produces the log line and no exception.
        /// </summary>
        static void DeleteRegistryKey(RegistryKey regBranch, string key)
        {
            Log("AX2Uninstall.DeleteRegistryKey reg: " + key);
            RegistryKey subKey = regBranch.OpenSubKey(key);
            if (subKey != null)
            {
                // The handle from the existence check is closed first so it is not left open while
                // the tree is deleted.
                subKey.Close();
                // Failures such as denied access are logged and swallowed, leaving the key in
                // place and the run going.
                try
                {
                    regBranch.DeleteSubKeyTree(key);
                }
                catch (Exception se)
                {
                    Log("AX2Uninstall.DeleteRegistryKey exc: " + se.Message);
                }
            }
        }

        /// <summary>
        /// Skips any path File.Exists reports as absent, which includes paths the caller cannot
        /// see; delete failures, e.g. a file in use or read-only, are logged and ignored.
        /// </summary>
        static void DeleteFile(string filePath)
        {
            Log("AX2Uninstall.DeleteFile file: "+filePath);
            if (File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                }
                catch (Exception se)
                {
                    Log("AX2Uninstall.DeleteFile exc: "+se.Message);
                }
            }
        }

        /// <summary>
        /// FolderPath must end with a backslash because it is joined by plain concatenation.
        /// </summary>
        static void DeleteAX2Dll(string FolderPath)
        {
            // Windows compares file names without regard to case by default, so this also removes
            // a file stored as ax2.dll.
            DeleteFile(FolderPath + "AX2.dll");
        }

        /// <summary>
        /// Every message goes both to the Trace listeners and to the console window.
        /// </summary>
        static void Log(string log)
        {
            Trace.WriteLine(log);
            Console.WriteLine(log);
        }

        /// <summary>
        /// Reports true when the ProgramFiles(x86) environment variable is set.
        /// </summary>
        public Boolean Is64bitOS
        {
            get
            {
                return (Environment.GetEnvironmentVariable("ProgramFiles(x86)") != null);
            }
        }
    }
}
