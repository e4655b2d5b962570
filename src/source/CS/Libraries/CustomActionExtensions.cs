/*
 * Extension helpers for the branding custom actions. They turn a branding list into deferred data
 * keyed by a reshaped hardware ID and turn such keys back into IDs. They also log data additions,
 * open table views and split lists by a predicate. The two key conversions must stay in step,
 * because InstallDeviceBrandings recovers only the IDs whose keys match the reverse pattern.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Microsoft.Deployment.WindowsInstaller;
using Intel.Tools.DeviceManager;
using Intel.Deployment.Branding;

namespace Intel
{
    static class Extensions
    {
        /// <summary>
        /// Logs the device a branding matches and throws when no device is found.
        /// </summary>
        public static void LogBrandingInfo(this DeviceBranding db, DeviceList deviceList)
        {
            Device device = db.GetDeviceMatch(deviceList);
            if (device != null)
            {
                Log.WriteLine("Preparing to brand device: '{0}'", device.Description);
                Log.WriteLine("   ==> " + db.HardwareDescriptionString);
            }
            else
            {
                throw new Exception("The device could not be found: " + db.HardwareDescriptionString);
            }
        }

        /// <summary>
        /// Adds one entry per branding, keyed by its converted hardware ID, with the branding's
        /// description as the value.
        /// </summary>
        public static CustomActionData ToCustomActionData(this List<DeviceBranding> dbList)
        {
            CustomActionData customActionData = new CustomActionData();

            foreach (DeviceBranding db in dbList)
            {
                customActionData.Add(db.HardwareID.ConvertHardwareIDToCustomActionDataKey(), db.Description);
            }

            return customActionData;
        }

        #region MSI SUPPORT

        /// <summary>
        /// Adds the pair and then logs it.
        /// </summary>
        public static void Add(this CustomActionData customActionData, string key, string value)
        {
            customActionData.Add(key, value);
            Log.WriteLine("Data added: '{0}' '{1}'", key, value);
        }

        public static View OpenView(this Session session, string tableName)
        {
            return session.Database.OpenView(session.Database.Tables[tableName].SqlSelectString);
        }

        /// <summary>
        /// Appends WHERE `ID`="key" to the table's select statement; a key containing a double
        /// quote is refused, since it would end the quoted literal.
        /// </summary>
        public static View OpenView(this Session session, string tableName, string primaryKey)
        {
            if (primaryKey != null && primaryKey.IndexOf('"') >= 0)
            {
                throw new ArgumentException("Primary key contains an invalid character.", "primaryKey");
            }
            return session.Database.OpenView(session.Database.Tables[tableName].SqlSelectString + @" WHERE `ID`=""" + primaryKey + @"""");
        }

        #endregion

        #region HARDWARE ID CONVERSION

        /// <summary>
        /// Replaces each backslash and ampersand with an underscore, so PCI\VEN_ABCD&amp;DEV_1234
        /// becomes PCI_VEN_ABCD_DEV_1234.
        /// </summary>
        public static string ConvertHardwareIDToCustomActionDataKey(this string hwID)
        {
            return hwID.Replace(@"\", "_").Replace("&", "_");
        }

        public static bool TryConvertCustomActionDataKeyToHardwareID(this string key, out string hwID)
        {
            const string hexChar = @"[0-9a-fA-F]";
            // Backtracking splits PCI_VEN_ABCD_DEV_1234 into PCI, VEN_ABCD and DEV_1234, which are
            // rebuilt as PCI\VEN_ABCD&DEV_1234. The pattern is not anchored, so any text after the
            // hex digits, such as a _SUBSYS part, is dropped.
            string deviceRegex = string.Format(@"(\w+)_(VEN_\w+)_(DEV_{0}+)", hexChar);
            if (Regex.IsMatch(key, deviceRegex))
            {
                Match match = Regex.Match(key, deviceRegex);
                string vendor1 = match.Groups[1].Value;
                string vendor2 = match.Groups[2].Value;
                string device = match.Groups[3].Value;
                hwID = string.Format(@"{0}\{1}&{2}", vendor1, vendor2, device);
                return true;
            }
            else
            {
                hwID = null;
            }

            return false;
        }

        #endregion

        #region GENERAL

        public static bool IsNullOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// Puts each element into trueList or falseList according to the predicate, keeping the
        /// original order, and leaves the input list unchanged.
        /// </summary>
        public static void Split<T>(this List<T> list, Func<T, bool> expression, out List<T> trueList, out List<T> falseList)
        {
            trueList = new List<T>();
            falseList = new List<T>();

            foreach (T o in list)
            {
                if (expression(o))
                {
                    trueList.Add(o);
                }
                else
                {
                    falseList.Add(o);
                }
            }
        }

        #endregion
    }
}
