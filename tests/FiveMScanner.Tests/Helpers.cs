using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FiveMScanner.Tests
{
    // A stand-in Windows machine for one test: a new working folder that the stand-ins read, with
    // stubs/bin on PATH.
    sealed class Machine : IDisposable
    {
        public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "fivem-machine-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        readonly string oldDir = Environment.CurrentDirectory, oldPath = Environment.GetEnvironmentVariable("PATH");

        public Machine()
        {
            Directory.CreateDirectory(Dir);
            Environment.CurrentDirectory = Dir;
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs", "bin") + ":" + oldPath);
        }

        public Machine Write(string file, string text)
        {
            string p = Path.Combine(Dir, file);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text);
            return this;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = oldDir;
            Environment.SetEnvironmentVariable("PATH", oldPath);
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    static class Settings
    {
        // Config reads appSettings, which the test host's config file holds. Under Mono they are
        // built anew at each read from the loaded configuration, which the test changes.
        public static void Set(string key, string value)
        {
            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var cfg = (Configuration)system.GetType().GetProperty("Configuration", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(system);
            cfg.AppSettings.Settings.Remove(key);
            cfg.AppSettings.Settings.Add(key, value);
        }
    }
}
