/*
 * Shared helpers for the scanners: appSettings lookups, string and time formatting, 64-bit
 * registry access, WMI queries, external commands with a timeout, a bounded folder walk, path
 * classification, process details and translation from device paths to drive letters. The
 * registry, WMI, command, certificate and process lookups catch their exceptions and return null,
 * "", false or an empty list, so a failing source gives no data instead of ending the check.
 * Native holds the Win32 declarations these helpers and the scanners call.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace FiveMScanner
{
    // Impostazioni del server, dagli appSettings di FiveMScanner.exe.config; vuoto = non configurato.
    static class Config
    {
        /// <summary>
        /// A missing key reads as "", so callers test for empty strings, as MainForm does with
        /// PortalUrl.
        /// </summary>
        static string Get(string key) => ConfigurationManager.AppSettings[key] ?? "";
        public static string ServerName => Get("ServerName");
        public static string DiscordWebhook => Get("DiscordWebhook");
        public static string ApiEndpoint => Get("ApiEndpoint");
        public static string ApiKey => Get("ApiKey");
        public static string PortalUrl => Get("PortalUrl");
        public static string ScannerKey => Get("ScannerKey");
    }

    // Funzioni di supporto comuni agli scanner. Nessuna lancia eccezioni dove la firma promette un valore vuoto.
    static class Util
    {
        /// <summary>
        /// max includes the ellipsis: Trunc("abcdef", 4) gives "abc…", 4 characters. Any string
        /// longer than max needs max to be at least 1.
        /// </summary>
        public static string Trunc(string s, int max) =>
            s == null || s.Length <= max ? s : s.Substring(0, max - 1) + "…";

        public static string Fmt(DateTime d) => d.ToString("dd/MM/yyyy HH:mm:ss");
        /// <summary>
        /// Missing times print as "?".
        /// </summary>
        public static string Fmt(DateTime? d) => d.HasValue ? Fmt(d.Value) : "?";

        /// <summary>Null for zero, negative or out-of-range FILETIME values.</summary>
        public static DateTime? FromFileTime(long ft)
        {
            // FILETIME counts 100-ns ticks since 1601, and zero marks an unset time. Values out of
            // range make FromFileTime throw, and that is turned into null.
            if (ft <= 0) return null;
            try { return DateTime.FromFileTime(ft); } catch { return null; }
        }

        /// <summary>
        /// Shifts ASCII letters by 13 places and keeps their case, so applying it twice gives back
        /// the input: 'a' → 'n', and 'n' → ('n' − 'a' + 13) % 26 = 0 → 'a'. Other characters are
        /// unchanged, and null gives "".
        /// </summary>
        public static string Rot13(string s)
        {
            var c = (s ?? "").ToCharArray();
            for (int i = 0; i < c.Length; i++)
            {
                if (c[i] >= 'a' && c[i] <= 'z') c[i] = (char)('a' + (c[i] - 'a' + 13) % 26);
                else if (c[i] >= 'A' && c[i] <= 'Z') c[i] = (char)('A' + (c[i] - 'A' + 13) % 26);
            }
            return new string(c);
        }

        // ------- registro (vista a 64 bit) -------
        public static RegistryKey HKLM(string sub) => Open(RegistryHive.LocalMachine, sub);
        public static RegistryKey HKCU(string sub) => Open(RegistryHive.CurrentUser, sub);

        /// <summary>
        /// The 64-bit view means a 32-bit process still reads the native hive rather than the
        /// redirected one. A missing key gives null, and the caller owns the key it gets back and
        /// disposes it.
        /// </summary>
        static RegistryKey Open(RegistryHive hive, string sub)
        {
            try { return RegistryKey.OpenBaseKey(hive, RegistryView.Registry64).OpenSubKey(sub); }
            catch { return null; }
        }

        public static DateTime? RegKeyLastWrite(RegistryKey k)
        {
            try
            {
                // Every output except the last-write FILETIME is passed as NULL. A nonzero return
                // is a Win32 error code, and a null k throws on Handle; both end as null.
                if (Native.RegQueryInfoKey(k.Handle, null, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                        IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out long ft) != 0) return null;
                return FromFileTime(ft);
            }
            catch { return null; }
        }

        // ------- WMI -------
        public static List<ManagementBaseObject> Wmi(string query, string scope = @"root\cimv2")
        {
            try
            {
                // The results are copied into a list before the searcher and the collection are
                // disposed. A bad query or namespace gives an empty list.
                using (var s = new ManagementObjectSearcher(scope, query))
                using (var r = s.Get())
                    return r.Cast<ManagementBaseObject>().ToList();
            }
            catch { return new List<ManagementBaseObject>(); }
        }

        public static string W(ManagementBaseObject o, string prop)
        {
            // A missing property throws, which becomes "", and a null value also gives "".
            try { return o[prop]?.ToString() ?? ""; } catch { return ""; }
        }

        // ------- comandi -------
        /// <summary>Runs a command and returns its output, "" when it can't be started or times out.</summary>
        public static string Run(string exe, string args, int timeoutMs = 15000)
        {
            try
            {
                var si = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                };
                using (var p = Process.Start(si))
                {
                    // Both streams are read at the same time, because an unread stderr pipe can
                    // fill up and block the child before it exits.
                    var output = p.StandardOutput.ReadToEndAsync();
                    p.StandardError.ReadToEndAsync();
                    // The timeout applies twice, once to the exit and once to draining the output,
                    // so a call can take up to about twice timeoutMs. A Kill that fails is
                    // ignored.
                    if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } return ""; }
                    return output.Wait(timeoutMs) ? output.Result : "";
                }
            }
            catch { return ""; }
        }

        // ------- file -------
        /// <summary>
        /// Files under root, root's own files being depth 1, up to max files. Unreadable folders and
        /// linked folders (junctions) are passed over.
        /// </summary>
        public static List<string> SafeFiles(string root, int depth, int max)
        {
            // Breadth-first by level: with depth 2, root's files come first, then the files of its
            // direct subfolders.
            var found = new List<string>();
            var level = new List<string> { root };
            for (int d = 0; d < depth && level.Count > 0 && found.Count < max; d++)
            {
                var next = new List<string>();
                foreach (var dir in level)
                {
                    // Take caps each batch, so found never grows past max.
                    try { found.AddRange(Directory.GetFiles(dir).Take(max - found.Count)); } catch { }
                    if (found.Count >= max) break;
                    try
                    {
                        // Skipping reparse points keeps the walk from following junctions or
                        // links, including ones that lead back into the tree.
                        next.AddRange(Directory.GetDirectories(dir)
                            .Where(s => (File.GetAttributes(s) & FileAttributes.ReparsePoint) == 0));
                    }
                    catch { }
                }
                level = next;
            }
            return found;
        }

        static readonly string[] ExeExt = { ".exe", ".dll", ".sys", ".asi", ".scr", ".com", ".bat", ".cmd", ".ps1" };
        /// <summary>
        /// The lowercased extension must match exactly, so a path with no extension gives "" and is
        /// not executable.
        /// </summary>
        public static bool IsExecutable(string path) =>
            ExeExt.Contains((Path.GetExtension(path ?? "") ?? "").ToLowerInvariant());

        public static bool IsUserDir(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // Any path with a \Users\ segment counts, so other users' profiles count as well as
            // the current profile and the temp folder.
            return path.IndexOf(@"\Users\", StringComparison.OrdinalIgnoreCase) >= 0
                || Under(path, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))
                || Under(path, Path.GetTempPath());
        }

        /// <summary>
        /// Under is a plain text prefix test, so the Program Files root also covers "Program Files
        /// (x86)" and any sibling whose name starts the same way.
        /// </summary>
        public static bool IsSystemOrProgramDir(string path) =>
            Under(path, Environment.GetFolderPath(Environment.SpecialFolder.Windows))
            || Under(path, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))
            || Under(path, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));

        /// <summary>An empty root (a folder this machine doesn't have) holds nothing.</summary>
        static bool Under(string path, string root) =>
            !string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(root)
            && path.StartsWith(root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

        /// <summary>True when the file carries an Authenticode certificate.</summary>
        public static bool IsSigned(string path)
        {
            // Only checks that an Authenticode certificate is embedded. Unsigned files make the
            // call throw, which becomes false.
            try { return System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path) != null; }
            catch { return false; }
        }

        // ------- processi -------
        public static string ProcessPath(int pid)
        {
            // MainModule throws for exited processes and for processes this one can't inspect, and
            // both give null.
            try { using (var p = Process.GetProcessById(pid)) return p.MainModule.FileName; }
            catch { return null; }
        }

        public static DateTime? ProcessStart(int pid)
        {
            // StartTime is denied for some protected processes, and that gives null.
            try { using (var p = Process.GetProcessById(pid)) return p.StartTime; }
            catch { return null; }
        }

        /// <summary>
        /// Filled on the first call and kept afterwards, so drive letters assigned later are not
        /// seen.
        /// </summary>
        static Dictionary<string, string> dosDevices;

        /// <summary>"\Device\HarddiskVolume3\x.exe" becomes "C:\x.exe"; other paths stay as they are.</summary>
        public static string DevicePathToDos(string path)
        {
            if (dosDevices == null)
            {
                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (char c = 'A'; c <= 'Z'; c++)
                {
                    var sb = new StringBuilder(260);
                    // A return of 0 means the letter is unused. Otherwise the device name, e.g.
                    // \Device\HarddiskVolume3, is mapped to "C:".
                    try { if (Native.QueryDosDevice(c + ":", sb, sb.Capacity) != 0) map[sb.ToString()] = c + ":"; } catch { }
                }
                dosDevices = map;
            }
            foreach (var kv in dosDevices)
                if (path.StartsWith(kv.Key + "\\", StringComparison.OrdinalIgnoreCase))
                    return kv.Value + path.Substring(kv.Key.Length);
            return path;
        }
    }

    // Chiamate Win32 senza equivalente gestito. kernel32 is named without ".dll": Windows finds it
    // either way, and Mono's own map of "kernel32.dll" then leaves it to the stand-in library.
    static class Native
    {
        /// <summary>
        /// Access rights for OpenProcess, enough to query a process and read its memory.
        /// </summary>
        public const uint PROCESS_QUERY_INFORMATION = 0x0400, PROCESS_VM_READ = 0x0010;
        public const uint MEM_COMMIT = 0x1000, MEM_PRIVATE = 0x20000, PAGE_GUARD = 0x100, PAGE_NOACCESS = 0x01;

        /// <summary>
        /// The field order follows the Win32 structure, and IntPtr keeps addresses and sizes at
        /// pointer width.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MEMORY_BASIC_INFORMATION
        {
            public IntPtr BaseAddress, AllocationBase;
            public uint AllocationProtect;
            public IntPtr RegionSize;
            public uint State, Protect, Type;
        }

        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int max);
        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int pid);

        /// <summary>
        /// SetLastError makes Marshal.GetLastWin32Error meaningful after a failure. A successful
        /// call returns a handle that must be freed with CloseHandle, and a failed one returns
        /// IntPtr.Zero.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32")]
        public static extern IntPtr VirtualQueryEx(IntPtr h, IntPtr addr, out MEMORY_BASIC_INFORMATION mi, IntPtr len);
        [DllImport("kernel32")]
        public static extern bool ReadProcessMemory(IntPtr h, IntPtr addr, byte[] buf, IntPtr size, out IntPtr read);
        [DllImport("kernel32")]
        public static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32")]
        public static extern bool GetFirmwareType(out uint type);
        [DllImport("kernel32")]
        public static extern ulong GetTickCount64();
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern uint QueryDosDevice(string device, StringBuilder target, int max);

        /// <summary>
        /// cb and needed are in bytes, not entries, so the array length is cb divided by
        /// IntPtr.Size.
        /// </summary>
        [DllImport("psapi.dll")]
        public static extern bool EnumDeviceDrivers([Out] IntPtr[] bases, uint cb, out uint needed);
        [DllImport("psapi.dll", CharSet = CharSet.Unicode)]
        public static extern uint GetDeviceDriverFileNameW(IntPtr imageBase, StringBuilder name, uint size);

        /// <summary>
        /// The last write time arrives as a 64-bit FILETIME, and the IntPtr.Zero arguments ask for
        /// nothing else.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegQueryInfoKeyW")]
        public static extern int RegQueryInfoKey(SafeRegistryHandle key, StringBuilder cls, IntPtr clsLen, IntPtr reserved,
            IntPtr subKeys, IntPtr maxSubKeyLen, IntPtr maxClassLen, IntPtr values, IntPtr maxValueNameLen,
            IntPtr maxValueLen, IntPtr securityDescriptor, out long lastWriteTime);
    }
}
