/*
 * Copies installed Android packages and several device folders to the local disk by running adb
 * through cmd.exe. Main first creates a fresh numbered output folder and makes it the current
 * directory. It then lists packages, asks for each package's file paths and saves those paths to a
 * text file. Each path is pulled into a folder named by MakeAppDir, and Dump pulls whole device
 * folders, including the boot class path folders, into subfolders of mainDir. One ProcessStartInfo
 * is reused throughout, and only its Arguments change between runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;

namespace DumpAndroidApps
{
    class Program
    {
        /// <summary>
        /// Absolute path of the output folder, set once in Main. Dump changes back to it before
        /// making each subfolder, because the previous Dump call left the current directory inside
        /// its own subfolder.
        /// </summary>
        private static string mainDir = null;

        static void Main(string[] args)
        {
            List<string> AppsList = new List<string>();
            List<string> AppsPathes = new List<string>();

            string rootDir = "android_apps_";

            try
            {
                // Picks the first unused name from android_apps_0 to android_apps_99; for example,
                // if 0 and 1 exist, android_apps_2 is created. If all 100 exist, nothing is
                // created and the current directory is unchanged.
                for (int i = 0; i < 100; i++)
                {
                    if (!Directory.Exists(rootDir + i))
                    {
                        rootDir = rootDir + i;
                        Directory.CreateDirectory(rootDir);
                        Directory.SetCurrentDirectory(rootDir);
                        mainDir = Directory.GetCurrentDirectory();
                        break;
                    }

                }
            }
            catch
            {
                Console.WriteLine("Couldn't create \"android_apps\" directory");
                return;
            }

            Console.WriteLine("Getting list of intsalled applications...");

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.CreateNoWindow = false;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.FileName = "cmd.exe";
            // Output lines look like "package:com.example.app", and the prefix is stripped below.
            startInfo.Arguments = "/c adb shell pm list packages";
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;


            try
            {
                using (Process proc = Process.Start(startInfo))
                {
                    while (!proc.StandardOutput.EndOfStream)
                    {
                        string app = proc.StandardOutput.ReadLine();
                        // Blank lines and any line containing adb.exe are dropped, and the rest
                        // keep only the package name.
                        if (app.Trim().Length > 0 && !app.Contains("adb.exe"))
                            AppsList.Add(app.Trim().Replace("\r\n", "").Replace("package:", ""));
                    }
                    // Standard output is read to its end before waiting, so the child cannot block
                    // on a full pipe.
                    proc.WaitForExit();
                }
            }
            catch
            {
                Console.WriteLine("Couldn't run ADB utility");
                return;
            }

            Console.WriteLine("Getting installation pathes for applications...");

            // Each package costs one adb run. A failure is logged and the loop moves on, so
            // AppsPathes may lack entries. Every non-blank output line becomes an entry, so one
            // package can add more than one path.
            foreach (string app in AppsList)
            {
                startInfo.Arguments = "/c adb shell pm path " + Quote(app);

                Console.WriteLine("Getting path for: " + app);

                try
                {
                    using (Process proc = Process.Start(startInfo))
                    {
                        while (!proc.StandardOutput.EndOfStream)
                        {
                            string path = proc.StandardOutput.ReadLine();
                            if (path.Trim().Length > 0 && !path.Contains("adb.exe"))
                                AppsPathes.Add(path.Trim().Replace("\r\n", "").Replace("package:", ""));
                        }
                        proc.WaitForExit();
                    }
                }
                catch
                {
                    Console.WriteLine("Couldn't get path for application: " + app);
                }
            }


            try
            {
                // Written relative to the current directory, which is still mainDir at this point.
                File.WriteAllLines("AndroidApps.txt", AppsPathes.ToArray());
            }
            catch
            {
                Console.WriteLine("Couldn't write list of android applications to disk");
            }


            Console.WriteLine("Dumping installed applications...");

            foreach (string appPathName in AppsPathes)
            {
                // The returned name is relative, so the pull lands under mainDir; Dump has not yet
                // changed the current directory.
                string path = MakeAppDir(appPathName);

                // "/system/app/Foo/Foo.apk" has four slashes, so the whole folder
                // "/system/app/Foo/" is pulled. "/system/app/Foo.apk" has three, so it falls
                // through to pulling just the file.
                if (appPathName.StartsWith("/system/") && appPathName.Count((c) => c == '/') > 3)
                {
                    string appPath = appPathName.Substring(0, appPathName.LastIndexOf('/') + 1);
                    startInfo.Arguments = "/c adb pull " + Quote(appPath) + " " + Quote(path);
                    try
                    {
                        using (Process proc = Process.Start(startInfo))
                        {
                            Console.WriteLine("Dumping system app " + appPath);
                            proc.StandardOutput.ReadToEnd();

                            // The wait starts only after ReadToEnd returns. A timeout is only
                            // logged and the process is left running.
                            if (!proc.WaitForExit(10000))
                                Console.WriteLine("Couldn't dump system application from: " + appPath);
                        }
                        // Skips the single-file pull only when starting adb did not throw; on an
                        // exception the code falls through and pulls the file itself.
                        continue;
                    }
                    catch
                    {
                        Console.WriteLine("Couldn't dump system application from: " + appPath);
                    }
                }

                startInfo.Arguments = "/c adb pull " + Quote(appPathName) + " " + Quote(path);
                try
                {

                    using (Process proc = Process.Start(startInfo))
                    {
                        Console.WriteLine("Dumping " + appPathName);
                        proc.StandardOutput.ReadToEnd();

                        if (!proc.WaitForExit(10000))
                            Console.WriteLine("Couldn't dump application from: " + appPathName);
                    }
                }
                catch
                {
                    Console.WriteLine("Couldn't dump application from: " + appPathName);
                }


            }


            // Each Dump call leaves the current directory inside its own subfolder.
            Dump("/sdcard/Download/", startInfo);
            Dump("/system/bin/", startInfo);
            Dump("/system/xbin/", startInfo);

            HashSet<string> systemFrameworks = null;
            try
            {
                startInfo.Arguments = "/c adb shell echo $BOOTCLASSPATH";
                using (Process proc = Process.Start(startInfo))
                {
                    Console.WriteLine("Getting system framework path");
                    // Takes the last trimmed line that contains a colon as the colon-separated
                    // class path. Last throws if there is no such line, and the catch below then
                    // leaves systemFrameworks null.
                    string frLine = proc.StandardOutput.ReadToEnd().Split('\n')
                                                                   .Select((x) => x.Trim())
                                                                   .Where((x) => x.Contains(":")).Last();
                    proc.WaitForExit(15000);
                    // Each entry is cut to its folder, and the HashSet merges duplicates:
                    // "/system/framework/a.jar:/system/framework/b.jar" gives the single entry
                    // "/system/framework/".
                    IEnumerable<string> frPaths = frLine.Split(':').Where((x) => x.Contains("/"))
                                                        .Select((x) => {
                                                            return x.Substring(0, x.LastIndexOf("/") + 1);
                                                        });
                    systemFrameworks = new HashSet<string>(frPaths);
                }
            }
            catch
            {
                Console.WriteLine("Couldn't get system framework path");
            }

            // Null only when an exception occurred above. An empty set, with no entry containing
            // "/", dumps nothing at all.
            if (systemFrameworks == null)
            {
                Console.WriteLine("Framework paths not found, dumping from default folder - /system/framework");
                Dump("/system/framework/", startInfo);
            }
            else
            {
                foreach (string s in systemFrameworks)
                    Dump(s, startInfo);
            }
            

            Console.WriteLine("Press any key to continue...");
            Console.ReadKey();
        }

        private static string Quote(string value)
        {
            // Wraps the value in double quotes for cmd. Embedded quotes and percent signs are
            // removed, so the value cannot end the quoting or be expanded as a cmd variable. Null
            // gives an empty quoted string.
            return "\"" + (value ?? "").Replace("\"", "").Replace("%", "") + "\"";
        }

        private static void Dump(string dumpPath, ProcessStartInfo procInfo)
        {
            // Builds the local folder name from the device path: "/system/bin/" becomes
            // "_system_bin_", then "system_bin".
            string path = dumpPath.Replace('/', '_');

            path = path.StartsWith("_") ? path.Substring(1) : path;
            path = path.EndsWith("_") ? path.Substring(0, path.Length - 1) : path;

            try
            {
                // If any step here fails, the message is logged but the pull below still runs into
                // whatever the current directory is.
                Directory.SetCurrentDirectory(mainDir);
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
                Directory.SetCurrentDirectory(path);
            }
            catch
            {
                Console.WriteLine("Couldn't create directory \"" + path + "\"");
            }

            try
            {
                // No local target is given, so adb pull writes into the current directory set
                // above.
                procInfo.Arguments = "/c adb pull " + Quote(dumpPath);

                using (Process proc = Process.Start(procInfo))
                {
                    Console.WriteLine("Dumping from " + dumpPath);
                    proc.StandardOutput.ReadToEnd();

                    if (!proc.WaitForExit(15000))
                        Console.WriteLine("Couldn't dump applications from " + path);
                }
            }
            catch
            {
                Console.WriteLine("Couldn't dump applications from " + path);
            }
        }

        /// <summary>
        /// Maps a device path to a folder name. "/data/app/com.example-1/base.apk" splits into
        /// data, app, com.example-1 and base.apk; dropping data and app gives
        /// "com.example-1_base.apk".
        /// </summary>
        private static string MakeAppDir(string app)
        {
            if (String.IsNullOrEmpty(app))
                return "";

            List<string> dirs = new List<string>(app.Split('/'));

            // A leading slash makes the first split element empty.
            if (String.IsNullOrEmpty(dirs[0]))
                dirs.RemoveAt(0);

            // Short paths keep every part, so "/system/foo" gives "system_foo".
            if (dirs.Count <= 2)
                return String.Join("_", dirs.ToArray());

            if (dirs[0] == "data" || dirs[0] == "system")
                dirs.RemoveAt(0);
            if (dirs[0] == "app" || dirs[0] == "priv-app")
                dirs.RemoveAt(0);


            return String.Join("_", dirs.ToArray());
        }
    }
}
