/*
 * Runs each scanner check on its own through ScanContext.Run, after preparing the machine state it
 * reads. That state comes from files in a Machine folder (which becomes the working directory and
 * puts stubs/bin first on PATH), temp folders, a FiveM folder under local app data, or a started
 * FiveM process. Each test asserts the check's status and looks up expected findings by title
 * prefix, checking weight or severity. Global changes are undone in using or finally blocks, and
 * parallel test runs are turned off for the assembly so these changes do not collide.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using FiveMScanner.Scanners;
using Xunit;

namespace FiveMScanner.Tests
{
    // Each check through ScanContext.Run, as the window runs it, on a stand-in machine (stubs/).
    public class ScannerTests
    {
        /// <summary>
        /// Wraps one check under the id "test", so ctx.Checks[0] is that check. gameMemory sets
        /// ScanGameMemory, which decides whether the FiveM memory is read.
        /// </summary>
        static ScanContext Run(Action<ScanContext> check, bool gameMemory = false)
        {
            var ctx = new ScanContext { ScanGameMemory = gameMemory };
            ctx.Run(new[] { ("test", "Controllo", check) });
            return ctx;
        }

        /// <summary>
        /// Returns the first finding whose title starts with the given text. On failure the message
        /// lists every title found plus the check's Reason, so a failed or skipped check shows why.
        /// </summary>
        static Finding Found(ScanContext ctx, string title) =>
            ctx.Findings.FirstOrDefault(f => f.Title.StartsWith(title)) ?? throw new Xunit.Sdk.XunitException(
                "manca \"" + title + "\" tra: " + string.Join(" | ", ctx.Findings.Select(f => f.Title)) + " " + ctx.Checks[0].Reason);

        /// <summary>
        /// Local time the given number of hours back, in the format the event files use, so events
        /// can be placed at a chosen age.
        /// </summary>
        static string Ago(double hours) => DateTime.Now.AddHours(-hours).ToString("yyyy-MM-dd HH:mm:ss");

        [Fact]
        public void Processes_report_a_cheat_window_title()
        {
            // One window per line: process id, a tab, then the title.
            using (new Machine().Write("windows.txt", "4242\tEulen Menu - inject\n"))
            {
                var ctx = Run(ProcessScanner.Run);
                Assert.True(ctx.Checks[0].Status == "completed", ctx.Checks[0].Reason);
                Assert.Equal(Severity.Cheat, Found(ctx, "Finestra sospetta: \"Eulen Menu - inject\"").Severity);
            }
        }

        [Fact]
        public void FiveM_memory_is_read_only_with_the_option_and_shows_strings_and_mapped_images()
        {
            // Starts the FiveM program built next to the tests. The finally block closes its stdin
            // and waits up to 5 seconds for it to exit.
            var si = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FiveM"))
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var p = Process.Start(si))
            {
                try
                {
                    Assert.Equal("ready", p.StandardOutput.ReadLine());
                    // Without ScanGameMemory the check is skipped and no Memoria finding appears,
                    // yet SystemInfo still lists the running process with its id in brackets.
                    var off = Run(ProcessScanner.RunFiveM);
                    Assert.Equal("skipped", off.Checks[0].Status);
                    Assert.DoesNotContain(off.Findings, f => f.Category == "Memoria");
                    Assert.Contains(off.SystemInfo, kv => kv.Key == "FiveM in esecuzione" && kv.Value.Contains("(" + p.Id + ")"));

                    // With the option on, a cheat string found in memory weighs 25, and manually
                    // mapped executable regions are reported with their count.
                    var on = Run(ProcessScanner.RunFiveM, gameMemory: true);
                    Assert.True(on.Checks[0].Status == "completed", on.Checks[0].Reason);
                    Assert.Equal(25, Found(on, "Stringa cheat nella memoria di FiveM: lynxmenu").Weight);
                    Found(on, "Codice eseguibile mappato manualmente in FiveM (1 regioni)");
                }
                finally { p.StandardInput.Close(); p.WaitForExit(5000); }
            }
        }

        [Fact]
        public void Spoofer_check_counts_generic_hardware_serials()
        {
            // Two of the three serials are placeholder texts. They give one finding weighing 5,
            // while the real disk serial is only recorded in SystemInfo.
            using (new Machine()
                .Write("wmi/root/cimv2/Win32_BaseBoard.txt", "Manufacturer = ASUS\nProduct = B450\nSerialNumber = Default string\n")
                .Write("wmi/root/cimv2/Win32_BIOS.txt", "SerialNumber = To be filled by O.E.M.\nSMBIOSBIOSVersion = 1.2\n")
                .Write("wmi/root/cimv2/Win32_DiskDrive.txt", "Model = Samsung SSD\nSerialNumber = S4EVNX0N123456\n"))
            {
                var ctx = Run(SpooferScanner.Run);
                Assert.Equal(5, Found(ctx, "2 identificativi hardware vuoti o generici").Weight);
                Assert.Contains(ctx.SystemInfo, kv => kv.Key == "HWID disco Samsung SSD" && kv.Value == "S4EVNX0N123456");
            }
        }

        [Fact]
        public void Files_with_cheat_names_are_found_and_a_txt_weighs_as_text()
        {
            // The files go in a fresh temp folder that FileScanner is expected to reach. The .exe
            // weighs 20, the .txt with the same word only 10 as text, and the image is not
            // reported.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fivem-files-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                File.WriteAllText(Path.Combine(dir, "aimbot.exe"), "x");
                File.WriteAllText(Path.Combine(dir, "aimbot keys.txt"), "x");
                File.WriteAllText(Path.Combine(dir, "aimbot.png"), "x");
                var ctx = Run(FileScanner.Run);
                Assert.Equal(20, Found(ctx, "File sospetto: aimbot.exe").Weight);
                Assert.Equal(10, Found(ctx, "File sospetto: aimbot keys.txt").Weight);
                Assert.DoesNotContain(ctx.Findings, f => f.Title.EndsWith("aimbot.png"));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void FiveM_folder_reports_plugins_asi_and_cheat_names_in_logs()
        {
            // This is the real local app data FiveM folder, so the test refuses to run if one
            // exists and deletes the whole folder afterwards.
            string app = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FiveM");
            Assert.False(Directory.Exists(app), "una cartella FiveM vera è già presente: " + app);
            try
            {
                string root = Path.Combine(app, "FiveM.app");
                Directory.CreateDirectory(Path.Combine(root, "plugins"));
                Directory.CreateDirectory(Path.Combine(root, "logs"));
                File.WriteAllText(Path.Combine(root, "plugins", "helper.dll"), "x");
                File.WriteAllText(Path.Combine(root, "dinput8.asi"), "x");
                // The name in the log is mixed case. The finding shows it in lower case in
                // brackets, and it is only Sospetto even though the same name is a cheat in a file
                // name.
                File.WriteAllText(Path.Combine(root, "logs", "CitizenFX_log.log"), "ok\nInjecting redENGINE build 42\n");
                var ctx = Run(FiveMFolderScanner.Run);
                Assert.Equal(25, Found(ctx, "File nella cartella plugins di FiveM: helper.dll").Weight);
                Assert.Equal(25, Found(ctx, "File .asi dentro FiveM.app: dinput8.asi").Weight);
                Assert.Equal(Severity.Sospetto, Found(ctx, "Nome cheat nel log FiveM [redengine]").Severity);
            }
            finally { Directory.Delete(app, true); }
        }

        [Fact]
        public void System_check_reads_services_vm_defender_event_logs_and_dns()
        {
            // WMI files hold name = value lines, with a blank line between objects. Security holds
            // two log clears, 2 hours and 10 days back. System holds two start-type changes, one
            // of them SysMain's.
            using (new Machine()
                .Write("wmi/root/cimv2/Win32_Service.txt", "Name = SysMain\nProcessId = 0\nState = Stopped\nStartMode = Disabled\n\nName = WSearch\nState = Running\nStartMode = Auto\n")
                .Write("wmi/root/cimv2/Win32_ComputerSystem.txt", "Manufacturer = QEMU\nModel = Standard PC (Q35)\n")
                .Write("wmi/root/Microsoft/Windows/Defender/MSFT_MpPreference.txt", "ExclusionPath:string[] = C:\\Giochi\\Tool;N/A: nessuna\nDisableRealtimeMonitoring:bool = false\n")
                .Write("events/Security.txt", Ago(2) + "\t1102\tMicrosoft-Windows-Eventlog\n" + Ago(24 * 10) + "\t1102\tMicrosoft-Windows-Eventlog\n" + Ago(1) + "\t4624\tx\n")
                .Write("events/System.txt", Ago(3) + "\t7040\tService Control Manager\tSysMain\tauto start\tdisabled\tSysMain\n"
                    + Ago(4) + "\t7040\tService Control Manager\tConnected Devices Platform Service\tauto start\tdemand start\tCDPSvc\n")
                .Write("dns.txt", "    eulen.cc\n    ----------------------------------------\n    Record Name . . . . . : eulen.cc\n    Record Name . . . . . : cfx.re\n"))
            {
                var ctx = Run(SystemScanner.Run);
                Assert.True(ctx.Checks[0].Status == "completed", ctx.Checks[0].Reason);
                Assert.Equal(25, Found(ctx, "Servizio Prefetch/SysMain (SysMain) fermo o disattivato").Weight);
                Found(ctx, "Lo scanner gira dentro una macchina virtuale (qemu)");
                Assert.Equal(10, Found(ctx, "Esclusione antivirus: C:\\Giochi\\Tool").Weight);
                // Exactly one finding, although the log holds two clears.
                Assert.Single(ctx.Findings, f => f.Title == "Registro Sicurezza cancellato");
                // The two start-type changes give a single finding whose detail names SysMain.
                Assert.Contains("SysMain", Assert.Single(ctx.Findings, f => f.Title == "Tipo di avvio di un servizio chiave modificato").Detail);
                Assert.Single(ctx.Findings, f => f.Title == "Sito di cheat visitato di recente: eulen.cc");
                // The running automatic service, the N/A exclusion entry and Defender itself,
                // whose real-time monitoring stays enabled, give no finding.
                Assert.DoesNotContain(ctx.Findings, f => f.Title.Contains("WSearch") || f.Title.Contains("N/A") || f.Title.Contains("Defender"));
            }
        }

        [Fact]
        public void Execution_traces_name_programs_run_from_prefetch()
        {
            // Prefetch file names are program, hyphen, hash and .pf.
            using (var m = new Machine().Write("Prefetch/EULEN.EXE-1A2B3C4D.pf", "x").Write("Prefetch/NOTEPAD.EXE-11111111.pf", "x"))
            {
                var ctx = Run(ExecutionScanner.Run);
                Assert.Equal(Severity.Cheat, Found(ctx, "Eseguito (Prefetch): EULEN.EXE").Severity);
                // A cheat program gives a Cheat finding, and only two files make the folder count
                // as almost empty, weighing 25.
                Assert.Equal(25, Found(ctx, "Cartella Prefetch quasi vuota (2 file)").Weight);
            }
        }

        [Fact]
        public void Uefi_check_reports_vulnerable_drivers_loaded_running_and_in_code_integrity()
        {
            // drivers.txt lists two loaded kernel modules, one of them a known vulnerable one. A
            // vulnerable driver also runs as a service, and a CodeIntegrity event names a blocked
            // driver.
            using (new Machine()
                .Write("drivers.txt", "/SystemRoot/System32/drivers/gdrv.sys\n/SystemRoot/System32/drivers/dump_stornvme.sys\n")
                .Write("firmware.txt", "UEFI\n")
                .Write("wmi/root/cimv2/Win32_SystemDriver.txt", "Name = RTCore64\nPathName = C:/Tools/RTCore64.sys\nState = Running\n")
                .Write("events/Microsoft-Windows-CodeIntegrity%4Operational.txt", Ago(3) + "\t3033\tMicrosoft-Windows-CodeIntegrity\tmydrv.sys\t\n"))
            {
                var ctx = Run(UefiScanner.Run);
                Assert.True(ctx.Checks[0].Status == "completed", ctx.Checks[0].Reason);
                // The loaded vulnerable module weighs 100, the running one is a Cheat and the
                // blocked one weighs 20. The module count of 2 covers both listed modules, and
                // these findings set SpooferOrUefi.
                Assert.Equal(100, Found(ctx, "Modulo kernel vulnerabile in memoria: gdrv.sys").Weight);
                Assert.Equal(Severity.Cheat, Found(ctx, "Driver vulnerabile CARICATO: RTCore64.sys").Severity);
                Assert.Equal(20, Found(ctx, "Driver non firmato bloccato da Windows: mydrv.sys").Weight);
                Assert.Contains(ctx.SystemInfo, kv => kv.Key == "Firmware" && kv.Value == "UEFI");
                Assert.Contains(ctx.SystemInfo, kv => kv.Key == "Moduli kernel in memoria" && kv.Value == "2");
                Assert.True(ctx.SpooferOrUefi);
            }
        }
    }
}
