/*
 * Holds user preferences as public fields with defaults and stores them as key=value lines in a
 * per-user application data folder. Load starts from the defaults and overrides only keys it
 * recognises. A flag is true only when its value is exactly "1". Both Load and Save swallow every
 * exception, so a missing or unreadable file falls back to defaults and a failed write is silently
 * lost.
 */
using System;
using System.IO;

namespace MacVnc {
    internal sealed class Settings {
        public string LastHost = string.Empty;
        public string Scale = "Fit";
        public bool Smooth = true;
        public bool CtrlIsCmd = true;
        public bool CmdAsMeta = false;
        public bool KeepAwake = false;
        public bool AutoReconnect = true;

        static string FilePath {
            get { return Path.Combine(Path.Combine(Environment.GetFolderPath(
                      Environment.SpecialFolder.ApplicationData), "MacVNC"), "settings.txt"); }
        }

        public static Settings Load() {
            Settings s = new Settings();
            try {
                if(!File.Exists(FilePath)) return s;
                foreach(string line in File.ReadAllLines(FilePath)) {
                    int eq = line.IndexOf('=');
                    // This skips lines with no '=' and lines with an empty key, such as "=x".
                    if(eq <= 0) continue;
                    string k = line.Substring(0, eq).Trim();
                    // Only the first '=' splits the line, so a value may itself contain '='.
                    string v = line.Substring(eq + 1).Trim();
                    switch(k) {
                    case "host": s.LastHost = v; break;
                    case "scale": s.Scale = v; break;
                    case "smooth": s.Smooth = v == "1"; break;
                    case "ctrlIsCmd": s.CtrlIsCmd = v == "1"; break;
                    case "cmdAsMeta": s.CmdAsMeta = v == "1"; break;
                    case "keepAwake": s.KeepAwake = v == "1"; break;
                    case "autoReconnect": s.AutoReconnect = v == "1"; break;
                    }
                }
            } catch { }
            return s;
        }

        public void Save() {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // The whole file is rewritten each time, using the same key names that Load
                // recognises.
                File.WriteAllLines(FilePath, new string[] {
                    "host=" + LastHost,
                    "scale=" + Scale,
                    "smooth=" + (Smooth ? "1" : "0"),
                    "ctrlIsCmd=" + (CtrlIsCmd ? "1" : "0"),
                    "cmdAsMeta=" + (CmdAsMeta ? "1" : "0"),
                    "keepAwake=" + (KeepAwake ? "1" : "0"),
                    "autoReconnect=" + (AutoReconnect ? "1" : "0"),
                });
            } catch { }
        }
    }
}
