// File logging for the mod. Lines go to the mod's data folder (Storage.Dir);
// if that folder cannot be written, they go to %TEMP% for the rest of the session.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace StreetsOfLS.Core
{
    public static class Log
    {
        // Null while Storage.Dir is writable; set to the Temp fallback after the
        // first failed write and used for the rest of this session.
        private static string fallback;

        public static void Write(string msg)
        {
            // Each line carries its own newline because AppendAllText adds none. The timestamp is
            // local time to the millisecond.
            string line = string.Format("[{0:HH:mm:ss.fff}] {1}{2}",
                                        DateTime.Now, msg, System.Environment.NewLine);
            if (fallback == null)
            {
                // Create the folder before testing it — on a fresh install the data
                // folder may not exist yet, and that must not cost us the log.
                try
                {
                    Directory.CreateDirectory(Storage.Dir);
                    File.AppendAllText(Storage.PathOf("StreetsOfLS.log"), line);
                    return;
                }
                catch (Exception e)
                {
                    // Data folder not writable: log to %TEMP% instead and note why
                    // exactly once.
                    fallback = Path.Combine(Path.GetTempPath(), "StreetsOfLS.log");
                    // If the Temp write also fails, the note is lost, but fallback stays set, so
                    // later lines still go to Temp.
                    try
                    {
                        File.AppendAllText(fallback, string.Format(
                            "[{0:HH:mm:ss.fff}] Log folder not writable, logging here: {1}{2}",
                            DateTime.Now, e, System.Environment.NewLine));
                    }
                    catch { }
                }
            }
            // Reached only once fallback is set. Failures here are swallowed so that logging never
            // throws into the caller.
            try { File.AppendAllText(fallback, line); } catch { }
        }

        // The per-machine facts that decide whether the mod can possibly work —
        // game version, the other ASIs and script hooks, and the data locations.
        public static void Environment(string modVersion)
        {
            // Gives "?" for any file whose version can't be read, so one bad file doesn't end the
            // report.
            Func<string, string> ver = i =>
            {
                try
                {
                    FileVersionInfo x = FileVersionInfo.GetVersionInfo(i);
                    return x.FileVersion + " / " + x.ProductVersion;
                }
                catch { return "?"; }
            };
            // Shows bare file names without their folders, joined by ", ".
            Func<string[], string> names = paths =>
                string.Join(", ", Array.ConvertAll(paths, Path.GetFileName));
            // Any failure stops the remaining lines, but it is logged and never thrown.
            try
            {
                string exe = Process.GetCurrentProcess().MainModule.FileName;
                string gameDir = Path.GetDirectoryName(exe);

                Write("================================================================");
                Write("EMPIRE " + modVersion + ": script loaded (diagnostic logging on).");
                Write("Game: " + exe + "  version " + ver(exe));
                Write("SHVDN API: " + typeof(GTA.Script).Assembly.GetName().Version +
                      "  file " + ver(typeof(GTA.Script).Assembly.Location));
                // Each dependency is looked for next to the running executable.
                foreach (string dep in new[] { "ScriptHookV.dll", "ScriptHookVDotNet.asi", "dinput8.dll" })
                    Write(dep + ": " + (File.Exists(Path.Combine(gameDir, dep))
                        ? ver(Path.Combine(gameDir, dep)) : "MISSING"));
                Write("Windows: " + System.Environment.OSVersion + "  64-bit: " +
                      System.Environment.Is64BitOperatingSystem + "  .NET CLR: " + System.Environment.Version);
                Write("Culture: " + CultureInfo.CurrentCulture.Name + "  data folder: " + Storage.Dir);
                Write("Game folder plugins (*.asi): " + names(Directory.GetFiles(gameDir, "*.asi")));
                string scripts = Path.Combine(gameDir, "scripts");
                // Checked first because GetFileSystemEntries throws on a missing folder.
                if (Directory.Exists(scripts))
                    Write("scripts folder: " + names(Directory.GetFileSystemEntries(scripts)));

                // These checks only report presence. Nothing is created here.
                string dir = Storage.Dir;
                Write("Data folder exists: " + Directory.Exists(dir) +
                      ", icons: " + Directory.Exists(Path.Combine(dir, "icons")) +
                      ", sounds: " + Directory.Exists(Path.Combine(dir, "sounds")) +
                      ", settings.json: " + File.Exists(Path.Combine(dir, "settings.json")));
            }
            catch (Exception e) { Write("Environment report failed: " + e); }
        }
    }
}
