/*
 * Windows Installer custom actions, each a static method that takes the installer Session and
 * returns an ActionResult. The removal actions run msiexec on an old product code and repeat until
 * that product's registry entry is gone, or until the user declines. PopulateAcadListbox probes
 * the registry to fill a listbox through AI_LISTBOX_DATA. EnableVCFeature then reads the chosen
 * LISTBOX_ACAD value to set feature request states and the ACAD, ACADNAME and ACADLOCATION
 * properties. The other actions bump an Active Setup version, clear a menu folder and kill
 * processes by name, with session properties as the only state they share.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections.Generic;

namespace CustomActions
{
    public class CustomActions
    {
        /// <summary>
        /// Process names for GetProcessesByName, which expects names without the ".exe" extension.
        /// </summary>
        public static readonly string[] pnamesbrowser = new string[] { "Jaltazo.Browser" };
        public static readonly string[] pnamesacad = new string[] { "acad", "PointCloudEngine" };

        /// <summary>
        /// Registry.GetValue returns null when the key is missing, and the "" default when the key
        /// exists but has no ProductName value, so both cases leave product empty and skip the
        /// loop.
        /// </summary>
        [CustomAction]
        public static ActionResult RemoveOldVersionsSketchup(Session session)
        {
            object value = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Installer\\Products\\C374C1DD1A6BE4F4DB3841AA09CAC69B", "ProductName", "");
            string product = "";
            if (value != null) product = (string)value;

            // The loop re-reads the key after every uninstall, so if msiexec fails or is cancelled
            // the user is asked again. A No answer gives UserExit, which ends the install.
            while (product.Length > 0)
            {
                if (MessageBox.Show("Old Jaltazo4SketchUp version found, in order to continue you must uninstall it. Do You want to do it now?", 
                    "Old Jaltazo4SketchUp Version found", 
                    MessageBoxButtons.YesNo, MessageBoxIcon.Hand) == DialogResult.No)
                {
                    return ActionResult.UserExit;
                }

                Process uninstaller = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"))
                {
                    Arguments = "/passive /x {DD1C473C-B6A1-4F4E-BD83-14AA90AC6CB9}",
                });
                // Waiting makes the registry check below see the result of this uninstall rather
                // than a half-finished one.
                uninstaller.WaitForExit();
                uninstaller.Dispose();

                value = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Installer\\Products\\C374C1DD1A6BE4F4DB3841AA09CAC69B", "ProductName", "");
                product = "";
                if (value != null) product = (string)value;
            }

            return ActionResult.Success;
        }
        [CustomAction]
        public static ActionResult RemoveOldVersions(Session session)
        {
			// The products are checked in this order; see the early return below.
			string[] guids = {"{6DDD8F06-8519-45CC-B887-408935CEF3BA}",
                              "{E9FF4E9F-EBA5-416C-8B3C-B1712D7CCDE1}",
                              "{BDAA9CF6-BEBE-45A5-A9A0-CFD08A031B8B}",
                              "{200FB63A-4512-4B68-9BD5-4DF8ACBE3197}",
                              "{FD186CF8-67B5-4F3E-BCD0-F730F0670940}"
                             };
            foreach ( string guid in guids ) {
				var rc = RemoveOld(guid);
				// If the user declines any product, the whole action stops and the GUIDs after it
				// are not checked.
				if ( rc != ActionResult.Success ) return rc;
			}
			
            return ActionResult.Success;
        }
        /// <summary>
        /// The guid is used both as the Uninstall subkey name and as the product code passed to
        /// msiexec /x. The loop runs while that subkey still has a non-empty UninstallString.
        /// </summary>
        private static ActionResult RemoveOld(string guid)
        {
            object value = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + guid, "UninstallString", "");
            string product = "";
            if (value != null) product = (string)value;

            while (product.Length > 0)
            {
                if ( MessageBox.Show( "Old Jaltazo version found, in order to continue you must uninstall it. Do You want to do it now?", 
                                      "Old Jaltazo Version found", 
                                      MessageBoxButtons.YesNo, MessageBoxIcon.Hand) == DialogResult.No)
                {
                    return ActionResult.UserExit;
                }

                Process uninstaller = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"))
                {
                    Arguments = "/passive /x " + guid,
                });
                uninstaller.WaitForExit();
                uninstaller.Dispose();

                value = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + guid, "UninstallString", "");
                product = "";
                if (value != null) product = (string)value;
            }

            return ActionResult.Success;
        }


        [CustomAction]
        public static ActionResult SetLanguage(Session session)
        {
            // Only when the thread culture's LCID equals 1041 is the LCID property set, to "1041".
            // For any other culture the property keeps whatever value it already had.
            if (System.Threading.Thread.CurrentThread.CurrentCulture.LCID == 1041)
            {
                session["LCID"] = System.Threading.Thread.CurrentThread.CurrentCulture.LCID.ToString();
            }
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult UpdateActiveSetup(Session session)
        {
            try
            {
                // CustomActionData carries the Active Setup component key name, so this action
                // needs that property set to the GUID before it runs.
                string guid = session["CustomActionData"];

                int version = 1;
                try
                {
                    // The stored Version is read and incremented. For example, "3" becomes 4. When
                    // the key is missing, GetValue returns null, Convert.ToInt32 gives 0, and the
                    // result is 1. A non-numeric value throws and falls back to 1.
                    version = Convert.ToInt32(Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Active Setup\\Installed Components\\" + guid, "Version", "0"));
                    version++;
                }
                catch 
                {
                    version = 1;
                }

                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Active Setup\\Installed Components\\" + guid, "Version", version.ToString(), RegistryValueKind.String);
                // Writing the same version under HKCU as under HKLM means Active Setup will not
                // rerun the component for the installing user, while users with a lower HKCU
                // version still get it.
                Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Active Setup\\Installed Components\\" + guid, "Version", version.ToString(), RegistryValueKind.String);
            }
            catch ( System.Exception ex )
            {
                // Any registry failure, such as missing rights to write HKLM, is logged and fails
                // the action.
                session.Log(ex.ToString());
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }
        [CustomAction]
        public static ActionResult EnableVCFeature(Session session)
        {
            session.Log("Begin EnableVCFeature");

            // With nothing selected, the action returns at once and leaves ACAD, the feature
            // states and the menu folder untouched.
            if ( session["LISTBOX_ACAD"] == null || session["LISTBOX_ACAD"].Length == 0 )
	            { 
					return ActionResult.Success;
				}

            session["ACAD"] = session["LISTBOX_ACAD"];

            // Both version-specific features start as Advertised, so only the one chosen below is
            // installed locally. If no branch matches, both stay Advertised and Feature_vc140
            // keeps its state.
            session.Features["Feature_vc140_ACAD2019"].RequestState = InstallState.Advertised;
            session.Features["Feature_vc140_ACAD2021"].RequestState = InstallState.Advertised;
			
            // Only the first matching branch applies. For example, a value of
            // Autodesk\AutoCAD\R24.1\ACAD-5100:409 matches the R24.1 branch, which sets
            // Feature_vc140 and Feature_vc140_ACAD2021 to Local.
            if ( session["LISTBOX_ACAD"].Contains("Autodesk\\AutoCAD\\R23.0") )
            {
                session.Features["Feature_vc140"].RequestState = InstallState.Local;
                session.Features["Feature_vc140_ACAD2019"].RequestState = InstallState.Local;
            }
            else if (session["LISTBOX_ACAD"].Contains("Autodesk\\AutoCAD\\R23.1"))
            {
                session.Features["Feature_vc140"].RequestState = InstallState.Local;
                session.Features["Feature_vc140_ACAD2019"].RequestState = InstallState.Local;
            }
            else if (session["LISTBOX_ACAD"].Contains("Autodesk\\AutoCAD\\R24.0"))
            {
                session.Features["Feature_vc140"].RequestState = InstallState.Local;
				session.Features["Feature_vc140_ACAD2021"].RequestState = InstallState.Local;
            }
            else if (session["LISTBOX_ACAD"].Contains("Autodesk\\AutoCAD\\R24.1"))
            {
                session.Features["Feature_vc140"].RequestState = InstallState.Local;
				session.Features["Feature_vc140_ACAD2021"].RequestState = InstallState.Local;
            }
            else if (session["LISTBOX_ACAD"].Contains("Autodesk\\AutoCAD\\R24.2"))
            {
                session.Features["Feature_vc140"].RequestState = InstallState.Local;
				session.Features["Feature_vc140_ACAD2021"].RequestState = InstallState.Local;
            }
            else if (session["LISTBOX_ACAD"].Contains("Autodesk\\AutoCAD\\R24.3"))
            {
                session.Features["Feature_vc140"].RequestState = InstallState.Local;
				session.Features["Feature_vc140_ACAD2021"].RequestState = InstallState.Local;
            }

			// ACAD is used as a subkey path under HKLM\SOFTWARE. If that key is missing, GetValue
			// returns null and the property is set from it.
			session["ACADNAME"] = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\" + session["ACAD"], "ProductNameGlob", "");
			session["ACADLOCATION"] = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\" + session["ACAD"], "AcadLocation", "");

            // DeleteMenu ignores its session argument, so passing null here is enough to clear the
            // menu folder after a new product is picked.
            DeleteMenu(null);
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult DeleteMenu(Session session)
        {
            // Only the subdirectories are deleted, each recursively. Files directly in Menu and
            // the Menu folder itself stay. Errors from Delete are not caught and propagate out of
            // the action.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Jaltazo\\Jaltazo for AutoCAD\\Menu");
            if (Directory.Exists(path))
            {
                var di = new DirectoryInfo(path);
                foreach (var info in di.EnumerateDirectories())
                {
                    info.Delete(true);
                }
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult Kill(Session session)
        {
            // A false result from KillProcesses is turned into Failure.
            return KillProcesses(pnamesacad) ? ActionResult.Success : ActionResult.Failure;
        }

        [CustomAction]
        public static ActionResult Kill4Browser(Session session)
        {
            return KillProcesses(pnamesbrowser) ? ActionResult.Success : ActionResult.Failure;
        }

        /// <summary>
        /// A process that has already exited is passed over. Any other failure, such as access
        /// denied, does not stop the remaining kills, and gives false so the caller returns Failure.
        /// </summary>
        public static bool KillProcesses(string[] pnames)
        {
            // The flag starts true, so an empty name list, or names with no running process, give
            // true.
            bool killed = true;
            foreach (string pname in pnames)
            {
                foreach (Process proc in Process.GetProcessesByName(pname))
                {
                    try
                    {
                        // Kill asks the process to end but does not wait for it to exit.
                        proc.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    catch (Exception)
                    {
                        killed = false;
                    }
                }
            }
            return killed;
        }

        // Build the "Installed Autodesk® ACAD Products" listbox contents using
        // ACAD versions, locales, ids and names from registry .
        //
        [CustomAction]
        public static ActionResult PopulateAcadListbox(Session session)
        {
           session.Log("Begin PopulateAcadListbox");
            
			// The three nested loops below probe 3 versions × 33 product codes × 18 locales, which
			// is 1782 registry keys.
			List<string> acadversions = new List<string> {"24.1",
                                                   "24.2",
                                                   "24.3"
                                                  };

			List<string> acadlocales = new List<string> {
												   "409", // ACAD-409  English (United States)
                                                   "407", // ACAD-407  German
                                                   "40C", // ACAD-40C  French
                                                   "410", // ACAD-410  Italian
                                                   "40A", // ACAD-40A  Spanish
                                                   "415", // ACAD-415  Polish
                                                   "40E", // ACAD-40E  Hungarian
                                                   "405", // ACAD-405  Czech
                                                   "419", // ACAD-419  Russian
                                                   "416", // ACAD-416  Portuguese (Brazil)
                                                   "804", // ACAD-804  Simplified Chinese
                                                   "809", // ACAD-809  English (United Kingdom)
                                                   "404", // ACAD-404  Chinese Traditional (Taiwan)
                                                   "412", // ACAD-412  Korean
                                                   "411", // ACAD-411  Japanese
                                                   "040C", //ACAD-040C French
                                                   "040A", //ACAD-040A Spanish (Spain)
                                                   "040E"  //ACAD-040E Hungarian
                                                  };
			
            List<string> acadprodcodes = new List<string> {
                                             "5100", "5101", "5102", "5104", "5105", "5106", "5107",
                                             "5108", "5116", "5117", "5130",
                                             "6100", "6101", "6102", "6104", "6105", "6106", "6107",
                                             "6108", "6116", "6117", "6130",
                                             "7100", "7101", "7102", "7104", "7105", "7106", "7107",
                                             "7108", "7116", "7117", "7130"
                                            };
								
            // The string starts with the listbox property name, and each product found appends
            // "|key#name". An example entry is |Autodesk\AutoCAD\R24.1\ACAD-5100:409#followed by
            // the ProductName value.
            session["AI_LISTBOX_DATA"] = "LISTBOX_ACAD";

            foreach (string ver in acadversions)
                foreach (string code in acadprodcodes)
                    foreach(string locale in acadlocales)
                    {
                        // Both "40C" and "040C" style locales are probed, so if both keys exist,
                        // both appear as separate entries.
                        string key = @"Autodesk\AutoCAD\R" + ver + @"\ACAD-" + code + ":" + locale;
                        string name = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\" + key, "ProductName", "");
                        // A missing key gives null and an existing key without ProductName gives
                        // "", and both are skipped.
                        if (name != null && name.Length > 0)
                            session["AI_LISTBOX_DATA"] += @"|" + key + "#" + name;
                    }

            return ActionResult.Success;
        }
    }
}
