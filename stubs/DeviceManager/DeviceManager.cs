// Stand-in for Intel's device manager library (Intel.Tools.DeviceManager), a layer over Windows' SetupAPI
// and the machine's own devices, which no machine here has. Only the members that BrandingCustomAction
// calls. The devices are the lines of the file named by the environment variable DEVICEMANAGER_DEVICES,
// tab-separated: hardware IDs (separated by spaces), description, driver, INF path, provider, package
// info name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Intel.Tools.DeviceManager
{
    public class Device
    {
        private readonly DeviceList list;
        private readonly string[] fields;

        internal Device(DeviceList list, string line)
        {
            this.list = list;
            fields = line.Split('\t').Concat(Enumerable.Repeat("", 6)).Take(6).ToArray();
        }

        public string Description
        {
            get { return fields[1]; }
            set { fields[1] = value; list.Save(); }
        }

        public string Driver { get { return fields[2]; } internal set { fields[2] = value; } }
        internal string InfPath { get { return fields[3]; } set { fields[3] = value; } }
        public string Provider { get { return fields[4]; } }
        public string PackageInfoName { get { return fields[5]; } }
        public bool HasValidInfPath { get { return !string.IsNullOrWhiteSpace(InfPath) && File.Exists(InfPath); } }
        public bool IsYellowBangPresent { get { return string.IsNullOrWhiteSpace(Driver); } }

        public bool MatchesHardwareID(string hardwareID)
        {
            return fields[0].Split(' ').Any(id => id != "" && Normalize(id) == Normalize(hardwareID));
        }

        public static DeviceList GetList()
        {
            return new DeviceList(Environment.GetEnvironmentVariable("DEVICEMANAGER_DEVICES"));
        }

        internal string ToLine()
        {
            return string.Join("\t", fields);
        }

        private static string Normalize(string hardwareID)
        {
            return Regex.Replace(hardwareID ?? "", @"\s", "").ToUpperInvariant();
        }
    }

    public class DeviceList : IEnumerable<Device>, IDisposable
    {
        private readonly List<Device> devices;

        internal DeviceList(string path)
        {
            FilePath = path;
            devices = File.ReadAllLines(path).Where(line => line.Trim() != "").Select(line => new Device(this, line)).ToList();
        }

        internal string FilePath { get; }

        internal void Save()
        {
            File.WriteAllLines(FilePath, devices.Select(device => device.ToLine()));
        }

        public IEnumerator<Device> GetEnumerator() { return devices.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }
    }

    public static class Driver
    {
        // Copies the INF into a folder DriverStore beside the devices file and gives it to each device that
        // hardwareID matches.
        public static void Install(string hardwareID, string infPath, ref bool reboot, ref string path)
        {
            using (DeviceList list = Device.GetList())
            {
                List<Device> matches = list.Where(device => device.MatchesHardwareID(hardwareID)).ToList();
                if (matches.Count == 0)
                {
                    throw new InvalidOperationException("No device matches the hardware ID: " + hardwareID);
                }
                string store = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(list.FilePath)), "DriverStore");
                Directory.CreateDirectory(store);
                string copy = Path.Combine(store, Path.GetFileName(infPath));
                File.Copy(infPath, copy, true);
                foreach (Device device in matches)
                {
                    device.Driver = Path.GetFileName(infPath);
                    device.InfPath = copy;
                }
                list.Save();
                path = copy;
                reboot = false;
            }
        }
    }

    public static class InfInfo
    {
        // For each INF file, the hardware IDs that the models sections listed in its [Manufacturer] section
        // name after the install section on each line.
        public static Dictionary<string, List<string>> GetHardwareIDMap(IEnumerable<string> infFiles)
        {
            var map = new Dictionary<string, List<string>>();
            foreach (string infFile in infFiles)
            {
                ILookup<string, string> sections = ReadSections(infFile);
                var hardwareIDs = new List<string>();
                foreach (string manufacturer in sections["Manufacturer"])
                {
                    string[] parts = ValueOf(manufacturer).Split(',').Select(part => part.Trim()).ToArray();
                    foreach (string models in parts.Take(1).Concat(parts.Skip(1).Select(target => parts[0] + "." + target)))
                    {
                        foreach (string model in sections[models])
                        {
                            hardwareIDs.AddRange(ValueOf(model).Split(',').Skip(1).Select(id => id.Trim()).Where(id => id != ""));
                        }
                    }
                }
                map[infFile] = hardwareIDs;
            }
            return map;
        }

        private static string ValueOf(string line)
        {
            return line.Substring(line.IndexOf('=') + 1);
        }

        // Each section's lines, by the section's name in any case; comments after ';' left out.
        private static ILookup<string, string> ReadSections(string infFile)
        {
            var lines = new List<KeyValuePair<string, string>>();
            string section = null;
            foreach (string raw in File.ReadAllLines(infFile))
            {
                string line = raw.Split(';')[0].Trim();
                Match name = Regex.Match(line, @"^\[(.+)\]$");
                if (name.Success)
                {
                    section = name.Groups[1].Value.Trim();
                }
                else if (line != "" && section != null)
                {
                    lines.Add(new KeyValuePair<string, string>(section, line));
                }
            }
            return lines.ToLookup(line => line.Key, line => line.Value, StringComparer.OrdinalIgnoreCase);
        }
    }
}
