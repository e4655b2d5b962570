/*
 * Runs device branding for an installer package as Windows Installer custom actions. An immediate
 * action matches the branding entries in the package against the machine's devices, extracts the
 * driver cabinet from the package database and schedules two deferred actions. PrepareInstall
 * reads the device list and decides which brandings install. It builds driver data from the INF
 * files for devices showing a yellow bang and sets component request states before passing both
 * data sets to ScheduleDeferredCustomActions. The deferred InstallDrivers installs a driver for
 * each hardware ID and deletes the temporary folder, while InstallDeviceBrandings writes each
 * description onto its matched device.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Deployment.Compression;
using Microsoft.Deployment.Compression.Cab;
using Intel.Tools.DeviceManager;
using Intel.Deployment.Branding;

namespace Intel.Deployment.Branding
{
    public partial class CustomActions
    {
        #region CONSTANTS

        /// <summary>
        /// Markers written around each action's work so its start and outcome stand out in the
        /// installer log.
        /// </summary>
        private const string ActionBegin    = "----------> Action Begin";
        private const string ActionComplete = "----------> Action Complete";
        private const string ActionFail     = "----------> Action Fail";

        /// <summary>
        /// Log prefixes, one per custom action, handed to Log.Initialize at the top of that action.
        /// </summary>
        private const string Prefix_SetTargetPath       = " ** SetTargetPath ** ";
        private const string Prefix_DeviceBrandingCost  = " ** DeviceBrandingCost ** ";
        private const string Prefix_PrepareDeviceBranding = " ** PrepareDeviceBranding ** ";
        private const string Prefix_InstallDeviceBranding = " ** InstallDeviceBranding ** ";
        private const string Prefix_PrepareInstallDrivers = " ** PrepareInstallDrivers ** ";
        private const string Prefix_InstallDrivers      = " ** InstallDrivers ** ";
        private const string Prefix_PrepareInstall      = " ** PrepareInstall ** ";
        private const string Prefix_InstallDeviceBrandings = " ** InstallDeviceBrandings ** ";
        
        /// <summary>
        /// Name of the Binary table row holding the extraction tool, and the name of the cabinet
        /// stream that tool pulls out of the database.
        /// </summary>
        private const string id_MsiDbexe        = "MsiDb.exe";
        private const string id_DriversCab      = "Drivers.cab";
        /// <summary>
        /// Binary table columns: the row's name and the stream holding the file bytes.
        /// </summary>
        private const string id_NameColumn      = "Name";
        private const string id_DataColumn      = "Data";

        //  Custom Action data
        private const string cad_TemporaryFolder    = "TemporaryFolder";
        private const string cad_MsiDBexe           = "MsiDBexe";
        /// <summary>
        /// DATABASE is tried first and OriginalDatabase when it is blank or names no existing file;
        /// see GetDatabaseLocation_Immediate.
        /// </summary>
        private const string cad_DATABASE           = "DATABASE";
        private const string cad_OriginalDatabase   = "OriginalDatabase";

        //  MSI Property
        private const string msi_DevicesToBrand = "DEVICESTOBRAND";
        #endregion

        #region CUSTOM ACTIONS

        /// <summary>
        /// Immediate action that applies a target path through Properties when one is given; any
        /// exception is logged and becomes a Failure result.
        /// </summary>
        [CustomAction]
        public static ActionResult SetTargetPath(Session session)
        {
            Log.Initialize(session.Log, Prefix_SetTargetPath, true);
            Properties prop = new Properties(session);

            try
            {
                Log.WriteLine(ActionBegin);
                prop.SetTargetPathIfSpecified();
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
                Log.WriteLine(ActionFail);
                return ActionResult.Failure;
            }
            Log.WriteLine(ActionComplete);
            return ActionResult.Success;
        }

        /// <summary>
        /// Immediate action that plans the work and schedules the deferred actions; the deferred
        /// actions see only the data handed to them here, so everything they need is gathered in
        /// this step.
        /// </summary>
        [CustomAction]
        public static ActionResult PrepareInstall(Session session)
        {
            Log.Initialize(session.Log, Prefix_PrepareInstall, true);
            try
            {
                Log.WriteLine(ActionBegin);
                CustomActionData infInstallCAD;
                CustomActionData dbInstallCAD;

                // The device list is disposed once planning ends; InstallDeviceBrandings
                // enumerates devices again on its own.
                using (DeviceList deviceList = Device.GetList())
                {
                    Log.WriteLine("Device list acquired.");
                    List<DeviceBranding> allBrandings = DeviceBranding.GetAllBrandings(session, deviceList).ToList();
                    Log.WriteLine("Device branding list acquired.");
                    List<DeviceBranding> willInstall = GetDeviceBrandingsThatWillInstall(session, allBrandings, deviceList);

                    // This must run before the next three steps because it can append brandings to
                    // willInstall for yellow-banged devices the filter left out, and those must
                    // also be verified, requested Local and passed on.
                    infInstallCAD = GetDriverCustomActionData(session, deviceList, allBrandings, willInstall);
                    // Throws if any planned branding has no present device, failing the whole
                    // action before anything is scheduled.
                    VerifyDeviceBrandings(willInstall, deviceList);
                    SetComponentRequestStates(session, allBrandings, willInstall);
                    // Keys are converted hardware IDs and values are descriptions, the format
                    // InstallDeviceBrandings reads back.
                    dbInstallCAD = willInstall.ToCustomActionData();
                }

                ScheduleDeferredCustomActions(session, infInstallCAD, dbInstallCAD);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
                Log.WriteLine(ActionFail);
                return ActionResult.Failure;
            }
            Log.WriteLine(ActionComplete);
            return ActionResult.Success;
        }

        /// <summary>
        /// Counts the driver entries for logging and queues each deferred action only when its data
        /// holds work, so an empty data set schedules nothing.
        /// </summary>
        private static void ScheduleDeferredCustomActions(Session session, CustomActionData infInstallCAD, CustomActionData dbInstallCAD)
        {
            // Keys such as InfFile0 count INF files and keys such as HardwareID0 count devices;
            // HardwareIDInfFile0 matches neither pattern because of the ^ and $ anchors.
            int numberOfInfFiles = infInstallCAD.Count(kvp => Regex.IsMatch(kvp.Key, @"^InfFile\d+$"));
            int numberOfInfHardwareIDMatches = infInstallCAD.Count(kvp => Regex.IsMatch(kvp.Key, @"^HardwareID\d+$"));
            Log.WriteLine("Removing yellow bangs on {0} devices from {1} inf files.", numberOfInfHardwareIDMatches, numberOfInfFiles);

            if (numberOfInfFiles > 0)
            {
                Log.WriteLine("Scheduling custom action: " + "InstallDrivers");
                // DoAction with data stores that data under the action's name, so the deferred
                // action reads it back as session.CustomActionData.
                session.DoAction("InstallDrivers", infInstallCAD);
            }

            Log.WriteLine("Device branding strings to install: {0}", dbInstallCAD.Count);

            if (dbInstallCAD.Count > 0)
            {
                Log.WriteLine("Scheduling custom action: " + "InstallDeviceBrandings");
                session.DoAction("InstallDeviceBrandings", dbInstallCAD);
            }
        }

        /// <summary>
        /// Order matters: every branding is first set Absent and then the chosen ones are set
        /// Local, so a branding in both lists ends up installed and all others do not.
        /// </summary>
        private static void SetComponentRequestStates(Session session, List<DeviceBranding> allBrandings, List<DeviceBranding> willInstall)
        {
            allBrandings.ForEach(db => db.ComponentInfo.RequestState = InstallState.Absent); //  Install only matches, others stay uninstalled.
            willInstall.ForEach(db => db.ComponentInfo.RequestState = InstallState.Local);
        }

        /// <summary>
        /// Returns the brandings that match a device and pass the filter, plus those that match but
        /// fail it when properties.Overall is set; a branding that matches no device is never
        /// returned. For example, with 5 brandings, 3 matching devices and 1 of those filtered out,
        /// 2 are returned, or 3 with Overall set.
        /// </summary>
        private static List<DeviceBranding> GetDeviceBrandingsThatWillInstall(Session session, List<DeviceBranding> allBrandings, DeviceList deviceList)
        {
            Properties properties = new Properties(session);

            Log.WriteLine("Setting all component request states to the same as their current state.");

            // Each cmpDB_ component is set to keep its current state, so it neither installs nor
            // uninstalls unless SetComponentRequestStates changes it later.
            foreach (ComponentInfo component in session.Components)
            {
                if (component.Name.StartsWith("cmpDB_", StringComparison.InvariantCultureIgnoreCase))
                {
                    component.RequestState = component.CurrentState;
                }
            }

            List<DeviceBranding> matches;
            List<DeviceBranding> mismatches;
            List<DeviceBranding> filterPassed;
            List<DeviceBranding> filterFailed;
            List<DeviceBranding> willInstall = new List<DeviceBranding>();
            allBrandings.Split(db => db.HasDeviceMatch(deviceList), out matches, out mismatches);
            // IsFiltered returning true means the branding failed the filter, so the true list
            // goes to filterFailed.
            matches.Split(db => db.IsFiltered(deviceList), out filterFailed, out filterPassed);

            if (matches.Count > 0)
            {
                Log.WriteLine("<DeviceBranding /> elements that matched hardware. Count = " + matches.Count);
                foreach (DeviceBranding db in matches) { Log.WriteLine(db.HardwareDescriptionString); }
            }
            if (mismatches.Count > 0)
            {
                Log.WriteLine("<DeviceBranding /> elements that do not match hardware. Count = " + mismatches.Count);
                foreach (DeviceBranding db in mismatches) { Log.WriteLine(db.HardwareDescriptionString); }
            }
            if (filterPassed.Count > 0)
            {
                Log.WriteLine("<DeviceBranding /> elements that passed the filter. Count = " + filterPassed.Count);
                foreach (DeviceBranding db in filterPassed) { Log.WriteLine(db.HardwareDescriptionString); willInstall.Add(db); }
            }
            else
            {
                Log.WriteLine("No <DeviceBranding /> elements were found that passed the filter.");
            }
            if (filterFailed.Count > 0)
            {
                Log.WriteLine("<DeviceBranding /> elements that matched hardware, but failed the filter. Count = " + filterFailed.Count);
                if (properties.Overall) { Log.WriteLine("Overwrite mode engaged, marking devices for install anyway."); }
                foreach (DeviceBranding db in filterFailed)
                {
                    Log.WriteLine(db.HardwareDescriptionString);
                    if (properties.Overall) { willInstall.Add(db); }
                }
            }
            else
            {
                Log.WriteLine("No <DeviceBranding /> elements were found that failed the filter.");
            }

            return willInstall;
        }

        /// <summary>
        /// Every branding in dbList must match a present device; the first one that does not throws
        /// and fails PrepareInstall.
        /// </summary>
        private static void VerifyDeviceBrandings(List<DeviceBranding> dbList, DeviceList deviceList)
        {
            Log.WriteLine("Verifying device brandings");
            Device device;
            foreach (DeviceBranding db in dbList)
            {
                device = db.GetDeviceMatch(deviceList);
                if (device != null)
                {
                    Log.WriteLine("Device found: '{0}'", device.Description);
                    Log.WriteLine("          ==> " + db.HardwareDescriptionString);
                }
                else
                {
                    throw new Exception("The device could not be found: " + db.HardwareDescriptionString);
                }
            }
        }

        /// <summary>
        /// Builds the driver data for InstallDrivers. It holds TemporaryFolder, then for each INF
        /// with a hit a key InfFile{i} naming its path, and for each yellow-banged device found in
        /// that INF a HardwareID{j} holding the ID and a HardwareIDInfFile{j} naming the InfFile
        /// key. For example, if a.inf lists two present yellow-banged IDs and b.inf lists none, the
        /// data holds InfFile0=a.inf, HardwareID0, HardwareIDInfFile0=InfFile0, HardwareID1 and
        /// HardwareIDInfFile1=InfFile0, with no InfFile1 entry.
        /// </summary>
        private static CustomActionData GetDriverCustomActionData(Session session, DeviceList deviceList, List<DeviceBranding> allBrandings, List<DeviceBranding> willInstall)
        {
            int i = 0, j = 0;
            CustomActionData infInstallCAD = new CustomActionData();
            // The folder is named after the product code under the temp path;
            // CreateTemporaryFolder adds a numeric suffix if that name is taken.
            string temporaryFolder = CreateTemporaryFolder(Path.Combine(Path.GetTempPath(), session["ProductCode"]));
            string msidb = ExtractMsiDBexe(session, temporaryFolder);
            string driversExtractToPath = ExtractDrivers(session, temporaryFolder, msidb);
            // Only INF files at the top of the unpacked cabinet are read; INF files in subfolders
            // are not.
            string[] infFiles = Directory.GetFiles(driversExtractToPath, "*.inf", SearchOption.TopDirectoryOnly);
            infInstallCAD.Add(cad_TemporaryFolder, temporaryFolder);

            foreach (KeyValuePair<string, List<string>> kvp in InfInfo.GetHardwareIDMap(infFiles))
            {
                Device device;
                string infFile = kvp.Key;
                List<string> hwIDList = kvp.Value;
                // i advances for every INF even when none of its IDs match, so InfFile numbers can
                // have gaps; InstallDrivers looks each key up by name and does not rely on
                // consecutive numbers.
                string inf = "InfFile" + (i++).ToString();

                foreach (string hwIDFromInf in hwIDList)
                {
                    // Only the first device matching the ID is checked for a yellow bang.
                    device = deviceList.FirstOrDefault(dev => dev.MatchesHardwareID(hwIDFromInf));
                    if (device != null && device.IsYellowBangPresent)
                    {
                        // An INF path is added once, on its first yellow-banged match, and later
                        // matches from the same file point to the same key.
                        if (!infInstallCAD.ContainsKey(inf))
                        {
                            infInstallCAD.Add(inf, infFile);
                        }
                        infInstallCAD.Add("HardwareID" + j, hwIDFromInf);
                        infInstallCAD.Add("HardwareIDInfFile" + (j++).ToString(), inf);
                        // A yellow-banged device whose branding was not chosen still has its
                        // branding added here, so its driver and description install together; if
                        // no branding describes the device at all, the action fails.
                        if (!willInstall.Any(db => db.MatchesDevice(device)))
                        {
                            DeviceBranding dbRogue = allBrandings.FirstOrDefault(db => db.MatchesDevice(device));
                            if (dbRogue == null)
                            {
                                // The yellow bang device driver cannot be installed because the vendor string cannot be found.
                                // This is a preventable and consequential error.
                                throw new Exception(string.Format(" !!! Error: Device is yellow-banged and included in INF file, but is missing from DeviceBranding table in MSI. '{0}' '{1}'", hwIDFromInf, infFile));
                            }
                            willInstall.Add(dbRogue);
                        }
                    }
                }
            }

            return infInstallCAD;
        }

        /// <summary>
        /// Writes the tool's bytes from the Binary table into the Binaries subfolder and returns
        /// that path; the row name is compared case-insensitively, and the method throws when no
        /// row has that name.
        /// </summary>
        private static string ExtractMsiDBexe(Session session, string temporaryFolder)
        {
            string binariesFolder = GetBinariesFolder(temporaryFolder);
            // Throws early when no database file can be found, before any extraction work is done.
            GetDatabaseLocation_Immediate(session); // Just for logging
            using (View binaries = session.Database.OpenView(session.Database.Tables["Binary"].SqlSelectString))
            {
                binaries.Execute();
                Record record;
                while ((record = binaries.Fetch()) != null)
                {
                    string name = record[id_NameColumn] as string;
                    if (name.Equals(id_MsiDbexe, StringComparison.InvariantCultureIgnoreCase))
                    {
                        string path = Path.Combine(binariesFolder, name);
                        try
                        {
                            // GetStream with a file path writes the stream's contents to that
                            // file.
                            record.GetStream(id_DataColumn, path);
                            Log.WriteLine("Successfully extracted '{0}' to '{1}'", name, path);
                            return path;
                        }
                        catch
                        {
                            Log.WriteLine("Extracting 7-zip binary failed: " + path);
                            throw;
                        }
                    }
                    record.Dispose();
                }
            }
            throw new Exception("MsiDB.exe record not found in Binary table of database.");
        }

        /// <summary>
        /// Runs the extracted tool against the package database so that Drivers.cab is written into
        /// the temporary folder, then unpacks that cabinet into the Drivers subfolder and returns
        /// that subfolder's path.
        /// </summary>
        private static string ExtractDrivers(Session session, string temporaryFolder, string msidb)
        {
            string arguments = string.Format("-d \"{0}\" -f \"{1}\" -x {2}", GetDatabaseLocation_Immediate(session), temporaryFolder, id_DriversCab);
            Log.WriteLine("Running: {0} {1}", msidb, arguments);
            // The process runs without a shell or window, and this call waits for it to exit; a
            // non-zero exit code fails the action.
            using (Process process = Process.Start(new ProcessStartInfo(msidb, arguments) { UseShellExecute = false, CreateNoWindow = true }))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new Exception(string.Format("Extracting '{0}' failed, MsiDb.exe exit code: {1}", id_DriversCab, process.ExitCode));
                }
            }

            string driversFolder = GetDriversFolder(temporaryFolder);
            // The cabinet is read from the root of the temporary folder, the folder passed to the
            // tool with -f.
            new CabInfo(Path.Combine(temporaryFolder, id_DriversCab)).Unpack(driversFolder, UnpackProgress);
            Log.WriteLine("Successfully extracted '{0}' to '{1}'", id_DriversCab, driversFolder);
            return driversFolder;
        }

        /// <summary>
        /// Deferred action that installs one driver per hardware ID from the data PrepareInstall
        /// built, then deletes the temporary folder. A failure for a single device is logged and
        /// skipped; only errors outside that loop, such as a missing key or a failed delete, fail
        /// the action.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallDrivers(Session session)
        {
            Log.Initialize(session.Log, Prefix_InstallDrivers, true);

            try
            {
                Log.WriteLine(ActionBegin);

                const string keyFormat = @"^HardwareIDInfFile(\d+)$";
                string path = null;
                bool reboot = false, finalReboot = false;
                CustomActionData cad = session.CustomActionData;
                Dictionary<string, string> hwInf = new Dictionary<string, string>();

                foreach (string key in cad.Keys)
                {
                    if (Regex.IsMatch(key, keyFormat))
                    {
                        // Example: key HardwareIDInfFile3 gives index 3, so the ID comes from
                        // HardwareID3; that key's value, such as InfFile1, is itself a key whose
                        // value is the INF path.
                        int hwIndex = int.Parse(Regex.Match(key, keyFormat).Groups[1].Value);
                        // IDs are stored without whitespace and in upper case, so IDs that differ
                        // only in those ways collapse to one entry and the first INF seen for them
                        // is used.
                        string hw = Regex.Replace(cad["HardwareID" + hwIndex], @"\s", "").ToUpperInvariant();
                        string inf = cad[cad[key]];
                        if (!hwInf.ContainsKey(hw))
                        {
                            hwInf.Add(hw, inf);
                        }
                        else
                        {
                            Log.WriteLine(" !!! Hardware ID repeated: " + hw);
                        }
                    }
                }

                foreach (KeyValuePair<string, string> kvp in hwInf)
                {
                    string hw = kvp.Key;
                    string inf = kvp.Value;
                    try
                    {
                        Log.WriteLine("Installing driver to device: '{0}' '{1}'", hw, inf);
                        // reboot and path are filled in by each call; finalReboot records whether
                        // any install asked for a reboot.
                        Driver.Install(hw, inf, ref reboot, ref path);
                        finalReboot |= reboot;
                        Log.WriteLine("Driver store path: " + path);
                        Log.WriteLine("  Reboot required: " + reboot);
                    }
                    catch (System.Runtime.InteropServices.SEHException sehEx)
                    {
                        Log.WriteLine("SEHException occurred.");
                        Log.WriteLine("ErrorCode: " + sehEx.ErrorCode);
                        Log.WriteLine("CanResume: " + sehEx.CanResume());
                        Log.WriteException(sehEx);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(ex);
                    }
                }

                // Removes the folder PrepareInstall stored under TemporaryFolder, including the
                // INF files just installed from.
                DeleteTemporaryFolder(session);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
                Log.WriteLine(ActionFail);
                return ActionResult.Failure;
            }
            Log.WriteLine(ActionComplete);
            return ActionResult.Success;
        }

        /// <summary>
        /// Deferred action that writes each description from its data onto the first present device
        /// matching the hardware ID. A missing device or a failed write is logged for that device
        /// and does not fail the action.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallDeviceBrandings(Session session)
        {
            Log.Initialize(session.Log, Prefix_InstallDeviceBrandings, true);
            string completeFormat = "Branding device completed successfully:";
            string failFormat = "Branding device failed:";
            // The label field is padded to the longer label, 39 characters, giving {0,-39}, so
            // success and failure lines line up.
            string completeFailFormat = "{0,-" + Math.Max(completeFormat.Length, failFormat.Length) + "} {1}=\"{2}\"";

            try
            {
                Log.WriteLine(ActionBegin);

                string devInfo, desc, hwID;
                Device device;
                Dictionary<string, string> descByHwID = GetCustomActionDataDictionary(session);

                // Devices are enumerated again here, because this action receives only the data
                // PrepareInstall stored.
                using (DeviceList deviceList = Device.GetList())
                {
                    for (int i = 0; i < descByHwID.Count; ++i)
                    {
                        // Keys and Values of the same unchanged dictionary enumerate in the same
                        // order, so element i of each belongs to the same entry.
                        hwID = descByHwID.Keys.ElementAt(i);
                        desc = descByHwID.Values.ElementAt(i);
                        devInfo = string.Format("{0}=\"{1}\"", hwID, desc);
                        device = deviceList.FirstOrDefault(dev => dev.MatchesHardwareID(hwID));

                        try
                        {
                            if (device == null) { throw new Exception("Device could not be found: " + devInfo); }
                            device.Description = desc;
                            Log.WriteLine(completeFailFormat, completeFormat, hwID, desc);
                        }
                        catch (Exception exDevice)
                        {
                            Log.WriteLine(completeFailFormat, failFormat, hwID, desc);
                            Log.WriteException(exDevice);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
                Log.WriteLine(ActionFail);
                return ActionResult.Failure;
            }
            Log.WriteLine(ActionComplete);
            return ActionResult.Success;
        }

        #endregion

        #region SUPPORT METHODS

        //  This allows you to pass a dictionary into InstallDeviceBrandings deferred customaction.
        private static Dictionary<string, string> GetCustomActionDataDictionary(Session session)
        {
            string hardwareID;
            Dictionary<string, string> descByHardwareID = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> kvp in session.CustomActionData)
            {
                // Keys that do not have the shape of a converted hardware ID are skipped.
                if (kvp.Key.TryConvertCustomActionDataKeyToHardwareID(out hardwareID))
                {
                    string desc = kvp.Value;
                    // Add throws if two keys convert to the same hardware ID, which fails the
                    // whole InstallDeviceBrandings action.
                    descByHardwareID.Add(hardwareID, desc);
                }
            }
            return descByHardwareID;
        }

        /// <summary>
        /// Returns the base path if no folder exists there; otherwise it returns the first of
        /// base-0, base-1 and so on that is free, and then creates it. For example, if X and X-0
        /// both exist, the loop strips -0, appends -1 and stops at X-1.
        /// </summary>
        private static string CreateTemporaryFolder(string temporaryFolderBase)
        {
            if (Directory.Exists(temporaryFolderBase))
            {
                int tries = 0;
                string suffix = "-" + tries;

                temporaryFolderBase += suffix;
                while (Directory.Exists(temporaryFolderBase) && tries != int.MaxValue)
                {
                    // The current suffix is cut at its last occurrence before the next number is
                    // appended, so the base name itself stays intact.
                    temporaryFolderBase = temporaryFolderBase.Substring(0, temporaryFolderBase.LastIndexOf(suffix));
                    suffix = "-" + ++tries;
                    temporaryFolderBase += suffix;
                }

                if (tries == int.MaxValue)
                {
                    throw new Exception("Temporary directory can not be created, too many exist.");
                }
            }
            Log.WriteLine("Creating directory: " + temporaryFolderBase);
            // Whether the folder exists is only logged here; the path is returned either way.
            if (!Directory.CreateDirectory(temporaryFolderBase).Exists)
            {
                Log.WriteLine("Directory creation failed. The directory does not need to exist...or does it?");
            }
            return temporaryFolderBase;
        }

        /// <summary>
        /// Deletes the folder named by TemporaryFolder in the deferred data, with all its contents,
        /// so it works only in a deferred action that received that key.
        /// </summary>
        private static void DeleteTemporaryFolder(Session session)
        {
            string temporaryFolder = session.CustomActionData[cad_TemporaryFolder];
            Log.WriteLine("Deleting directory recursively: " + temporaryFolder);
            Directory.Delete(temporaryFolder, true); // recursively
        }

        private static string GetBinariesFolder(string temporaryFolder)
        {
            return GetTemporaryFolder(temporaryFolder, "Binaries");
        }

        private static string GetDriversFolder(string temporaryFolder)
        {
            return GetTemporaryFolder(temporaryFolder, "Drivers");
        }

        /// <summary>
        /// Returns temporaryFolder combined with folderPath and creates that folder when missing;
        /// the Binaries and Drivers helpers both use it.
        /// </summary>
        private static string GetTemporaryFolder(string temporaryFolder, string folderPath)
        {
            string fullPath = Path.Combine(temporaryFolder, folderPath);
            if (!Directory.Exists(fullPath))
            {
                Log.WriteLine("Creating directory: " + fullPath);
                Directory.CreateDirectory(fullPath);
            }

            return fullPath;
        }

        /// <summary>
        /// Reads the database path from session properties, for use in immediate actions. It uses
        /// DATABASE when that names an existing file and OriginalDatabase otherwise, and throws
        /// FileNotFoundException if neither exists.
        /// </summary>
        private static string GetDatabaseLocation_Immediate(Session session)
        {
            string dbPath = session[cad_DATABASE];
            if (string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath))
            {
                dbPath = session[cad_OriginalDatabase];
            }

            if (File.Exists(dbPath))
            {
                Log.WriteLine("Database found at: " + dbPath);
            }
            else
            {
                throw new FileNotFoundException("Database file cannot be found.");
            }

            return dbPath;
        }

        /// <summary>
        /// Same lookup as GetDatabaseLocation_Immediate, but the same two keys are read from the
        /// deferred data instead of from session properties.
        /// </summary>
        private static string GetDatabaseLocation_Deferred(Session session)
        {
            string dbPath = session.CustomActionData[cad_DATABASE];
            if (string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath))
            {
                dbPath = session.CustomActionData[cad_OriginalDatabase];
            }

            if (File.Exists(dbPath))
            {
                Log.WriteLine("Database found at: " + dbPath);
            }
            else
            {
                throw new FileNotFoundException("Database file cannot be found.");
            }

            return dbPath;
        }

        /// <summary>
        /// Progress handler passed to CabInfo.Unpack; it ignores every event.
        /// </summary>
        private static void UnpackProgress(object sender, ArchiveProgressEventArgs e)
        {
            // Unpack Progress is too over-ridden to be useful.
        }

        #endregion

        #region LOG HELPERS

        /// <summary>
        /// Writes each component's current and requested state to the log between two divider
        /// lines.
        /// </summary>
        private void LogAllComponentStates(Session session)
        {
            Log.WriteLine("-----------------------------------------------------------------------------");
            foreach (ComponentInfo info in session.Components)
            {
                Log.WriteLine("{0} CurrentState: '{1}' RequestState: '{2}'", info.Name, info.CurrentState, info.RequestState);
            }
            Log.WriteLine("-----------------------------------------------------------------------------");
        }

        #endregion

        /// <summary>
        /// Returns Failure in every case, so running this action ends the installation unless its
        /// return value is ignored.
        /// </summary>
        [CustomAction]
        public static ActionResult Fail(Session session)
        {
            return ActionResult.Failure;
        }
    }
}
