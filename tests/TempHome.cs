using System;
using System.IO;
using Xunit;

// The tests share one Program.Root, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UnlockedToolkitSetup.Tests
{
    // Keeps Program.Root out of the real home: Mono reads XDG_DATA_HOME for
    // LocalApplicationData at each call, and child processes inherit it.
    public abstract class TempHome
    {
        public static readonly string Dir;

        static TempHome()
        {
            // The GUID gives each test run its own folder.
            Dir = Path.Combine(Path.GetTempPath(), "wut-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            // This must happen before any test reads Program.Root. The static constructor runs
            // before the first derived test instance.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir);
            // The folder and everything the tests wrote in it are removed when the test domain
            // unloads.
            AppDomain.CurrentDomain.DomainUnload += delegate { Directory.Delete(Dir, true); };
        }
    }
}
