/*
 * Parses semicolon-separated switches from the IIF_MSI_SWITCHES session property into an overall
 * flag and a requested install path, each computed lazily from a split list cached on first use.
 * SetTargetPathIfSpecified then applies that path to INSTALLFOLDER in the same session.
 */
namespace Intel.Deployment.Branding {
    using System;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Microsoft.Deployment.WindowsInstaller;

    class Properties {
        private string[] _AllSwitches;
        private bool?    _Overall;
        private string   _TargetPath;

        public Properties(Session session) {
            // The newest instance replaces any earlier one as Current.
            Current = this;
            Session = session;
        }

        public static Properties Current { get; set; }
        public Session           Session { get; set; }

        private String[] AllSwitches {
            get {
                // Split once; later changes to the session property are not seen. Empty entries
                // are dropped, so "a;;b" yields two switches.
                if (_AllSwitches == null) {
                    string switches = Session["IIF_MSI_SWITCHES"];
                    if (switches.IsNullOrWhiteSpace()) {
                        _AllSwitches = new String[0];
                    } else {
                        _AllSwitches = switches.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    }
                }
                return _AllSwitches;
            }
        }

        public Boolean Overall {
            get {
                if (!_Overall.HasValue) {
                    // Unanchored, so any switch containing "overall" in any case counts.
                    _Overall = AllSwitches.Any(sw => Regex.IsMatch(sw.Trim(), @"(-|/)?overall", RegexOptions.IgnoreCase));
                }
                return _Overall.Value;
            }
        }

        public String TargetPath {
            get {
				if (_TargetPath == null) {
					const string pattern = "^\\s*(-|/)?path:\\s*(.*)\\s*$";
					// When several switches give a path, the first wins.
					string setting  = AllSwitches.FirstOrDefault(sw => Regex.IsMatch(sw.Trim(), pattern, RegexOptions.IgnoreCase));
					if (setting.IsNullOrWhiteSpace()) {
						// An empty string, not null, caches the absence so the switches are not
						// rescanned.
						_TargetPath = string.Empty;
					} else {
						// Group 2 holds the text after "path:" and its spaces, e.g. "/path:
						// C:\App" gives "C:\App".
						_TargetPath = Regex.Match(setting, pattern, RegexOptions.IgnoreCase).Groups[2].Value;
					}
				}
				return _TargetPath;
            }
        }

        public void SetTargetPathIfSpecified() {
            if (!TargetPath.IsNullOrWhiteSpace()) {
                try {
                    // Relative paths resolve against the process's current directory.
                    Session.SetTargetPath("INSTALLFOLDER", Path.GetFullPath(TargetPath));
                } catch (Exception e) {
                    Log.WriteLine("Unable to set target folder.");
                    Log.WriteLine("Current:   " + Session["INSTALLFOLDER"]);
                    Log.WriteLine("Requested: " + TargetPath);
                    Log.WriteException(e);
                }
            }
        }
    }
}
