/*
 * Runs nbc.exe under xvfb-run and mono in a throwaway HOME whose values.xml holds the settings
 * each test wants, then checks what it produced. The Nbc helper builds that HOME, sends the event
 * log into it, points LD_LIBRARY_PATH at the stubs folder and NVGPU_GPUS at a GPU count, and
 * gathers the process's standard output lines as Gpu. Stress starts renamed copies of /bin/sleep
 * so nbc finds processes with those names, and End kills them and removes their folder. Each test
 * compares the OutLog and PowerBiosServerLog entries and the output lines against exact expected
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace nbc.Tests
{
    // One class, so xunit runs these one at a time: nbc sees the stress apps machine-wide.
    public class NbcTests
    {
        /// <summary>
        /// Four levels up from the test output folder; the exe path, the stubs folder and the
        /// working directory all hang off it.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

        // Runs nbc.exe as the README starts it, with its own HOME (holding values.xml) and event log.
        sealed class Nbc : IDisposable
        {
            /// <summary>
            /// One temp folder per instance, serving as HOME and event log root; Dispose deletes
            /// it.
            /// </summary>
            readonly string dir = Directory.CreateTempSubdirectory("nbc").FullName;
            /// <summary>
            /// Filled from the async output reader thread, so every access locks it.
            /// </summary>
            readonly List<string> gpu = new();
            public readonly Process Process;

            /// <summary>
            /// values holds space-separated name=value pairs, each written as a string value;
            /// "GPUOC_Status=" yields an empty value, and a pair without '=' throws.
            /// </summary>
            public Nbc(string values, string arg = "", int gpus = 1)
            {
                // Mono keeps CurrentUser registry keys as folders under HOME/.mono/registry.
                string hotkey = Path.Combine(dir, ".mono/registry/CurrentUser/software/hotkey");
                Directory.CreateDirectory(hotkey);
                File.WriteAllText(Path.Combine(hotkey, "values.xml"), "<values>" + string.Concat(values.Split(' ').Select(pair =>
                    $"<value name=\"{pair.Split('=')[0]}\" type=\"string\">{pair.Split('=')[1]}</value>")) + "</values>");
                // With -a, xvfb-run picks a free virtual display so the form can open without a
                // real one.
                var start = new ProcessStartInfo("xvfb-run", $"-a mono {Root}/src/bin/Debug/net48/nbc.exe {arg}")
                {
                    RedirectStandardOutput = true,
                    WorkingDirectory = Root,
                };
                start.Environment["HOME"] = dir;
                start.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs");
                // The local event log stores one folder per log and one numbered .log file per
                // entry, the layout Entries reads.
                start.Environment["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(dir, "eventlog");
                start.Environment["NVGPU_GPUS"] = gpus.ToString();
                Process = Process.Start(start)!;
                // The handler is attached before reading starts so no line is lost; a null Data
                // marks end of stream.
                Process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (gpu) gpu.Add(e.Data); };
                Process.BeginOutputReadLine();
            }

            /// <summary>
            /// Returns a copy, so callers can hold it while more lines arrive.
            /// </summary>
            public string[] Gpu { get { lock (gpu) return gpu.ToArray(); } }

            // The messages of one log's entries in order: the last line of each N.log.
            public string[] Entries(string log)
            {
                string folder = Path.Combine(dir, "eventlog", log);
                if (!Directory.Exists(folder))
                    return new string[0];
                // Sorted numerically so 10.log comes after 9.log rather than after 1.log.
                return Directory.GetFiles(folder, "*.log")
                    .OrderBy(file => int.Parse(Path.GetFileNameWithoutExtension(file)))
                    .Select(file => File.ReadAllLines(file).Last().TrimEnd('\0'))
                    .ToArray();
            }

            public int Exit()
            {
                Assert.True(Process.WaitForExit(60000), "nbc did not exit");
                // The parameterless wait also waits for redirected output to be drained, so Gpu is
                // complete once Exit returns.
                Process.WaitForExit();
                return Process.ExitCode;
            }

            public void WaitFor(Func<bool> done)
            {
                // Polls every 100 ms and fails the test once 60 seconds pass.
                var deadline = DateTime.UtcNow.AddSeconds(60);
                while (!done())
                {
                    Assert.True(DateTime.UtcNow < deadline, "timed out");
                    Thread.Sleep(100);
                }
            }

            public void Dispose()
            {
                if (!Process.HasExited)
                    Process.Kill(true);
                Process.WaitForExit();
                Directory.Delete(dir, true);
            }
        }

        // Copies of /bin/sleep under the names nbc looks for.
        static Process[] Stress(params string[] names)
        {
            // Each call gets its own folder, and each copy sleeps 600 seconds, far longer than any
            // test.
            string bin = Directory.CreateTempSubdirectory("stress").FullName;
            return names.Select(name =>
            {
                File.Copy("/bin/sleep", Path.Combine(bin, name));
                return Process.Start(Path.Combine(bin, name), "600");
            }).ToArray();
        }

        static void End(Process[] apps)
        {
            foreach (var app in apps)
            {
                app.Kill();
                app.WaitForExit();
            }
            // apps must be non-empty and come from a single Stress call, since only the first
            // app's folder is deleted.
            Directory.Delete(Path.GetDirectoryName(apps[0].StartInfo.FileName)!, true);
        }

        [Fact]
        public void StartCapsClocksOfBothGpusUnderStress()
        {
            var apps = Stress("FurMark", "AIDA64");
            try
            {
                // Two GPUs, so each lock line appears for index 0 and then index 1.
                using var nbc = new Nbc("pci_id=29956", gpus: 2);
                Assert.Equal(0, nbc.Exit());
                Assert.Equal(new[] { "NBC START" }, nbc.Entries("OutLog"));
                Assert.Equal(new[] { "w_arg121^385875973", "w_arg121^16777217" }, nbc.Entries("PowerBiosServerLog"));
                Assert.Equal(new[] { "Set_CoreOC 0 0", "Lock_Frequency 0 1650", "Lock_Frequency_MEM 0 400",
                    "Lock_Frequency 1 1650", "Lock_Frequency_MEM 1 400" }, nbc.Gpu);
            }
            finally { End(apps); }
        }

        [Fact]
        public void WatchLocksWhileStressRunsAndRestoresTheUsersFanAfter()
        {
            // With no stress app running nbc keeps watching rather than exiting, so the first
            // entry is awaited before stress starts.
            using var nbc = new Nbc("pci_id=34058 FanSpeed=3 FanFullSpeed=100 FanStop=40 FanStart=50");
            nbc.WaitFor(() => nbc.Entries("PowerBiosServerLog").Contains("w_arg121^385875968"));
            Assert.False(nbc.Process.HasExited);
            var apps = Stress("FurMark", "PRIME95");
            try
            {
                // Waits for the first pair of lock lines after stress appears.
                nbc.WaitFor(() => nbc.Gpu.Length >= 2 && nbc.Entries("PowerBiosServerLog").Contains("w_arg121^16777217"));
                Assert.Equal(new[] { "Lock_Frequency 0 1250", "Lock_Frequency_MEM 0 0" }, nbc.Gpu);
            }
            finally { End(apps); }
            // After stress ends, a second pair of lines sets both values to 0.
            nbc.WaitFor(() => nbc.Gpu.Length >= 4 && nbc.Entries("PowerBiosServerLog").Contains("w_arg121^124004402"));
            Assert.Equal(new[] { "Lock_Frequency 0 1250", "Lock_Frequency_MEM 0 0", "Lock_Frequency 0 0", "Lock_Frequency_MEM 0 0" }, nbc.Gpu);
            // The entry stays single although the watch keeps running.
            Assert.Single(nbc.Entries("PowerBiosServerLog"), "w_arg121^16777217");
            Assert.False(nbc.Process.HasExited);
        }

        [Fact]
        public void StopRestoresTheUsersOverclockAndFan()
        {
            // STOP is passed as the first argument.
            using var nbc = new Nbc("pci_id=29956 FanSpeed=2 GPUFanOffset=50 GPUOC_Status=1 GPUOC_Freq=100", "STOP");
            Assert.Equal(0, nbc.Exit());
            Assert.Equal(new[] { "NBC STOP" }, nbc.Entries("OutLog"));
            Assert.Equal(new[] { "w_arg121^16777218", "w_arg121^234881152" }, nbc.Entries("PowerBiosServerLog"));
            Assert.Equal(new[] { "Set_CoreOC 0 100", "Lock_Frequency 0 0", "Lock_Frequency_MEM 0 0" }, nbc.Gpu);
        }

        [Fact]
        public void FurMarkAloneDoesNotCap()
        {
            // Only one stress name runs here.
            var apps = Stress("FurMark");
            try
            {
                using var nbc = new Nbc("pci_id=25680 GPUOC_Status=1 GPUOC_Freq=80");
                Assert.Equal(0, nbc.Exit());
                Assert.Equal(new[] { "w_arg121^385875969" }, nbc.Entries("PowerBiosServerLog"));
                Assert.Equal(new[] { "Set_CoreOC 0 80", "Lock_Frequency 0 0", "Lock_Frequency_MEM 0 0" }, nbc.Gpu);
            }
            finally { End(apps); }
        }

        [Fact]
        public void UnknownModelDoesNothingOnStartAndOnlyRestoresTheOverclockOnStop()
        {
            // The same unknown pci_id is run three times: once starting, then twice with STOP.
            using (var nbc = new Nbc("pci_id=12345 GPUOC_Status=1 GPUOC_Freq=100 FanSpeed=0"))
            {
                Assert.Equal(0, nbc.Exit());
                Assert.Equal(new[] { "w_arg121^385875968" }, nbc.Entries("PowerBiosServerLog"));
                Assert.Empty(nbc.Gpu);
            }
            using (var nbc = new Nbc("pci_id=12345 GPUOC_Status=1 GPUOC_Freq=100 FanSpeed=0", "STOP"))
            {
                Assert.Equal(0, nbc.Exit());
                Assert.Empty(nbc.Entries("PowerBiosServerLog"));
                Assert.Equal(new[] { "Set_CoreOC 0 100" }, nbc.Gpu);
            }
            // An empty GPUOC_Status produces no output line.
            using (var nbc = new Nbc("pci_id=12345 GPUOC_Status= GPUOC_Freq=100", "STOP"))
            {
                Assert.Equal(0, nbc.Exit());
                Assert.Equal(new[] { "NBC STOP" }, nbc.Entries("OutLog"));
                Assert.Empty(nbc.Gpu);
            }
        }

        [Fact]
        public void WithoutAGpuTheFailureIsLoggedAndOnlyFanWordsGoOut()
        {
            // NVGPU_GPUS is 0, so the failure entry is logged ahead of NBC START.
            using var nbc = new Nbc("pci_id=30470 FanSpeed=4", gpus: 0);
            Assert.Equal(0, nbc.Exit());
            Assert.Equal(new[] { "nbc_InitGPUAPI_Faill=-6", "NBC START" }, nbc.Entries("OutLog"));
            Assert.Equal(new[] { "w_arg121^385875968", "w_arg121^16777219" }, nbc.Entries("PowerBiosServerLog"));
            Assert.Empty(nbc.Gpu);
        }
    }
}
