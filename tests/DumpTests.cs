/*
 * Runs the built program end to end against a fake device folder and checks what it writes into
 * the work folder and what it prints. Each test makes a fresh work folder with Scratch and a
 * device folder with Device. Run then starts the program under a pseudo-terminal, with the device
 * folder in ADB_DEVICE and, unless told otherwise, the stubs folder first on PATH. Run presses a
 * key at the closing prompt and returns all printed text for the assertions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace DumpAndroidApps.Tests
{
    public class DumpTests
    {
        /// <summary>
        /// Four folders above the test output folder. Run puts it ahead of the inherited PATH so
        /// that its programs are found first.
        /// </summary>
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
        /// <summary>
        /// Run watches the output for this text to know when to press a key.
        /// </summary>
        private const string Prompt = "Press any key to continue...";

        [Fact]
        public void WholeRun_DumpsAppsFoldersAndFrameworks_AndNextRunTakesNextFolder()
        {
            // com.gone has no path and is absent from the expected list. The two jars under
            // /system/framework share one folder.
            string device = Device(
                "com.x /data/app/com.x-1/base.apk\ncom.y /data/app/com.y-1/base.apk\n" +
                "com.foo /system/app/Foo/Foo.apk\ncom.calc /system/app/Calc.apk\ncom.gone\n",
                "BOOTCLASSPATH=/system/framework/core.jar:/system/framework/ext.jar:/apex/com.android.art/javalib/art.jar",
                "/data/app/com.x-1/base.apk", "/data/app/com.y-1/base.apk", "/system/app/Foo/Foo.apk",
                "/system/app/Foo/lib.so", "/system/app/Calc.apk", "/sdcard/Download/a.txt", "/system/bin/sh",
                "/system/xbin/su", "/system/framework/core.jar", "/system/framework/ext.jar",
                "/apex/com.android.art/javalib/art.jar");
            string work = Scratch();

            string output = Run(work, device, true);

            string dump = Path.Combine(work, "android_apps_0");
            // Each listed apk path is one line, in package order.
            Assert.Equal(new[] { "/data/app/com.x-1/base.apk", "/data/app/com.y-1/base.apk",
                                 "/system/app/Foo/Foo.apk", "/system/app/Calc.apk" },
                         File.ReadAllLines(Path.Combine(dump, "AndroidApps.txt")));
            // The test expects three naming cases. An apk is copied as its parent folder name
            // joined to its file name. A folder holding more files is copied whole under that
            // name. An apk directly under /system/app keeps its own name.
            Assert.True(File.Exists(Path.Combine(dump, "com.x-1_base.apk")));
            Assert.True(File.Exists(Path.Combine(dump, "Foo_Foo.apk/lib.so")));
            Assert.True(File.Exists(Path.Combine(dump, "Calc.apk")));
            // Folders are expected under their path with slashes turned to underscores, then under
            // their last name.
            Assert.True(File.Exists(Path.Combine(dump, "sdcard_Download/Download/a.txt")));
            Assert.True(File.Exists(Path.Combine(dump, "system_bin/bin/sh")));
            Assert.True(File.Exists(Path.Combine(dump, "system_xbin/xbin/su")));
            Assert.True(File.Exists(Path.Combine(dump, "system_framework/framework/ext.jar")));
            Assert.True(File.Exists(Path.Combine(dump, "apex_com.android.art_javalib/javalib/art.jar")));
            // Both framework jars live in one folder, so that folder must be pulled only once.
            Assert.Single(output.Split('\n'), (line) => line.Contains("Dumping from /system/framework/"));

            // This run uses the same work folder, so the program must pick the next numbered
            // folder.
            Run(work, device, true);
            Assert.True(File.Exists(Path.Combine(work, "android_apps_1/AndroidApps.txt")));
        }

        [Fact]
        public void NoBootClassPath_PullsDefaultFrameworkFolder()
        {
            // No environment file is written, so there is no BOOTCLASSPATH to read.
            string device = Device("", null, "/system/framework/core.jar");
            string work = Scratch();

            Assert.Contains("Framework paths not found", Run(work, device, true));
            Assert.True(File.Exists(Path.Combine(work, "android_apps_0/system_framework/framework/core.jar")));
        }

        [Fact]
        public void NoCmdExe_SaysSoAndDumpsNothing()
        {
            string work = Scratch();

            // Without the stubs folder on PATH the stub adb is not found, so the program must
            // report this and write no list.
            Assert.Contains("Couldn't run ADB utility", Run(work, Device("com.x /data/app/com.x-1/base.apk", null), false));
            Assert.False(File.Exists(Path.Combine(work, "android_apps_0/AndroidApps.txt")));
        }

        private static string Scratch()
        {
            // The GUID in N format gives a unique name with no dashes. The folders are not removed
            // afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "dump-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Makes a device folder for stubs/adb: its packages file, its environment (none when
        /// null) and each named device file holding its own path.
        /// </summary>
        private static string Device(string packages, string environment, params string[] files)
        {
            string dir = Scratch();
            File.WriteAllText(Path.Combine(dir, "packages"), packages);
            if (environment != null)
                File.WriteAllText(Path.Combine(dir, "environment"), environment + "\n");
            foreach (string file in files)
            {
                // This uses plain concatenation because the file paths are rooted, and
                // Path.Combine would drop dir.
                string path = dir + file;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Each file holds its own path, so the copies can be told apart.
                File.WriteAllText(path, file);
            }
            return dir;
        }

        /// <summary>
        /// Runs the program under a terminal in the given folder, as a user starts it, and
        /// presses a key once it asks for one, after checking that it waits for it.
        /// </summary>
        private static string Run(string work, string device, bool withStubs)
        {
            // script with -q, -e and -c runs the command under a pseudo-terminal, quietly, and
            // passes on its exit code. The typescript goes to /dev/null.
            ProcessStartInfo info = new ProcessStartInfo("script")
            {
                WorkingDirectory = work,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            info.ArgumentList.Add("-qec");
            info.ArgumentList.Add("dotnet " + Path.Combine(AppContext.BaseDirectory, "DumpAndroidApps.dll"));
            info.ArgumentList.Add("/dev/null");
            info.Environment["PATH"] = (withStubs ? Stubs + ":" : "") + Environment.GetEnvironmentVariable("PATH");
            info.Environment["ADB_DEVICE"] = device;

            StringBuilder output = new StringBuilder();
            using (Process proc = Process.Start(info))
            {
                // Output events arrive on another thread, so every access to the builder takes its
                // lock, as Text does.
                proc.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                proc.BeginOutputReadLine();
                DateTime end = DateTime.Now.AddMinutes(2);
                // Polls every 100 ms until the program exits, prompts, or two minutes pass.
                while (!proc.HasExited && !Text(output).Contains(Prompt) && DateTime.Now < end)
                    Thread.Sleep(100);
                // This is a grace period: a program still running half a second after the prompt
                // is taken to be waiting for a key.
                Thread.Sleep(500);
                if (Text(output).Contains(Prompt))
                {
                    Assert.False(proc.HasExited);
                    proc.StandardInput.Write("x");
                    proc.StandardInput.Flush();
                }
                // After the key the program must exit within one minute.
                Assert.True(proc.WaitForExit(60000));
                proc.WaitForExit(); // lets the asynchronous reader take the last output
            }
            return Text(output);
        }

        private static string Text(StringBuilder output)
        {
            lock (output) return output.ToString();
        }
    }
}
