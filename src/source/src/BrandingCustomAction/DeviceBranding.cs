/*
 * Reads the rows of the installer's DeviceBranding view into objects and links each row to its
 * installer component. It then decides whether each row is filtered by checking it against a list
 * of devices that are present. A row's hardware ID is either stored directly or built from the
 * enumerator, vendor and device IDs, and matching goes through Device.MatchesHardwareID.
 * IsFiltered caches its first answer, so the device list passed to later calls has no effect.
 */
using Microsoft.Deployment.WindowsInstaller;
using Intel.Tools.DeviceManager;
using System.Collections.Generic;
using System.Linq;

namespace Intel.Deployment.Branding
{
    internal class DeviceBranding
    {
        public string ID { get; set; }
        public string Component_ { get; set; }
        public string Enumerator { get; set; }
        public string VendorID { get; set; }
        public string DeviceID { get; set; }
        public string Description { get; set; }
        public Session Session { get; set; }
        public ComponentInfo ComponentInfo { get; set; }

        public bool ComponentWantsToInstall
        {
            get
            {
                // True only when the component is absent now and is requested for local install; a
                // component that is already installed yields false.
                return ComponentInfo.CurrentState == InstallState.Absent && ComponentInfo.RequestState == InstallState.Local;
            }
        }

        private string _HardwareID;
        public string HardwareID
        {
            get
            {
                // An empty or whitespace stored value falls back to the parts: Enumerator "PCI",
                // VendorID "1A2B" and DeviceID "3C4D" give PCI\VEN_1A2B&DEV_3C4D.
                if (string.IsNullOrWhiteSpace(_HardwareID))
                {
                    return $"{Enumerator}\\VEN_{VendorID}&DEV_{DeviceID}";
                }
                else
                {
                    return _HardwareID;
                }
            }
            set
            {
                _HardwareID = value;
            }
        }

        public string HardwareDescriptionString
        {
            get
            {
                // With the example ID and Description "Foo", this yields
                // PCI\VEN_1A2B&DEV_3C4D="Foo".
                return $"{HardwareID}=\"{Description}\"";
            }
        }

        private bool? _IsFiltered;
        public bool IsFiltered(DeviceList deviceList)
        {
            if (!_IsFiltered.HasValue)
            {
                // Defaults to filtered. A row is unfiltered only when a device matches, its
                // description differs, and it has no driver, has an invalid INF path, has package
                // name "Chipset", or has a blank or "Microsoft" provider.
                _IsFiltered = true;

                var device = GetDeviceMatch(deviceList);
                if (device != null && device.Description != Description)
                {
                    if (string.IsNullOrWhiteSpace(device.Driver))
                    {
                        _IsFiltered = false;
                    }
                    else if (!device.HasValidInfPath)
                    {
                        _IsFiltered = false;
                    }
                    else if (device.PackageInfoName == "Chipset")
                    {
                        _IsFiltered = false;
                    }
                    else if (string.IsNullOrWhiteSpace(device.Provider))
                    {
                        _IsFiltered = false;
                    }
                    else if (device.Provider == "Microsoft")
                    {
                        _IsFiltered = false;
                    }
                }
            }

            return _IsFiltered.Value;
        }

        public Device GetDeviceMatch(DeviceList deviceList)
        {
            // Returns the first device in list order whose hardware ID matches, or null when none
            // match.
            return deviceList.FirstOrDefault(device => device.MatchesHardwareID(HardwareID));
        }

        public bool HasDeviceMatch(DeviceList deviceList)
        {
            return deviceList.Any(device => device.MatchesHardwareID(HardwareID));
        }

        public bool MatchesDevice(Device device)
        {
            return device.MatchesHardwareID(HardwareID);
        }

        #region Factory Methods

        internal static List<DeviceBranding> GetAllBrandings(Session session, DeviceList deviceList)
        {
            var brandings = new List<DeviceBranding>();
            using (var view = session.OpenView("DeviceBranding"))
            {
                view.Execute();
                try
                {
                    foreach (Record record in view)
                    {
                        // Null records are skipped, and each record is closed once its fields have
                        // been copied.
                        if (record != null)
                        {
                            brandings.Add(FromRecord(record, session));
                            record.Close();
                        }
                    }
                }
                finally
                {
                    view.Close();
                }
            }

            // Runs after every row is loaded, so the filter state of each sibling can be computed.
            // An unfiltered row is forced to filtered if any row with the same Component_ is
            // filtered, which leaves each component's rows either all filtered or all unfiltered.
            foreach (var db in brandings)
            {
                if (!db.IsFiltered(deviceList))
                {
                    if (brandings.Where(db2 => db2.Component_ == db.Component_).Any(db2 => db2.IsFiltered(deviceList)))
                    {
                        db._IsFiltered = true;
                    }
                }
            }

            return brandings;
        }

        private static DeviceBranding FromRecord(Record record, Session session)
        {
            var brand = new DeviceBranding();
            // The "as string" casts give null for missing or non-string fields; a null HardwareID
            // makes the getter build the ID from its parts.
            brand.ID = record["ID"] as string;
            brand.Component_ = record["Component_"] as string;
            brand.HardwareID = record["HardwareID"] as string;
            brand.Enumerator = record["Enumerator"] as string;
            brand.VendorID = record["VendorID"] as string;
            brand.DeviceID = record["DeviceID"] as string;
            brand.Description = record["Description"] as string;
            brand.Session = session;
            brand.ComponentInfo = session.Components[brand.Component_];
            return brand;
        }

        #endregion


    }
}
