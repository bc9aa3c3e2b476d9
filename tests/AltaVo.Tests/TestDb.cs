using System;
using System.IO;
using AltaVo.Services;
using Xunit;

// The database is one static file: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AltaVo.Tests
{
    /// <summary>
    /// Points the program's data folders (ApplicationData/LocalApplicationData follow
    /// XDG_CONFIG_HOME/XDG_DATA_HOME on Linux) at a temporary folder before first use, starts the
    /// database once and shuts it down when the test process ends.
    /// </summary>
    public static class TestDb
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "altavo-tests-" + Guid.NewGuid().ToString("N"));
        private static bool _started;

        static TestDb()
        {
            Directory.CreateDirectory(Path.Combine(Root, "config"));
            Directory.CreateDirectory(Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                DatabaseService.Shutdown();
                try { Directory.Delete(Root, true); } catch (Exception) { }
            };
        }

        /// <summary>Starts the database on first use and empties it (系统初始化, nothing kept).</summary>
        public static void Reset()
        {
            if (!_started)
            {
                DatabaseService.Initialize();
                _started = true;
            }
            App.CurrentUserId = 0;
            App.IsAdmin = false;
            SystemService.Rebuild(false, false, false);
        }

        /// <summary>A folder of its own under the test root.</summary>
        public static string NewFolder()
        {
            string path = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
