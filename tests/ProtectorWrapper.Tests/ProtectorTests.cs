/*
 * Integration tests of the Protector singleton against the BackEndProtector library. They cover
 * install and start state, reading back the filters the back end holds, lookup and deletion by
 * index, and log delivery. Filters are added through the back end's BP_AddFilter rather than the
 * wrapper, so each test checks what the wrapper reads back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Common;
using ProtectorWrapper;
using Xunit;

// The stand-in back end keeps one state per process: these tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProtectorWrapper.Tests
{
    public class ProtectorTests
    {
        // The back end's configuration side, in the stand-in (stubs/BackEndProtector).
        [DllImport("BackEndProtector", CharSet = CharSet.Unicode)]
        private static extern int BP_AddFilter(string path, uint flags, string[] whitelist, uint count);

        /// <summary>
        /// Protector.Instance, so every test object shares one wrapper and one back-end state.
        /// </summary>
        private readonly Protector protector = Protector.Instance;

        public ProtectorTests()
        {
            // xUnit builds a new test object for each test, so this reset runs before every one,
            // leaving the back end not installed, not started and with an empty table. The results
            // are ignored because the state may already be reset.
            protector.Stop();
            protector.Uninstall();
            protector.DeleteAllFilters();
        }

        private static void Add(string path, FilterFlags flags, params string[] whitelist)
        {
            // A result of 1 counts as success; a failed add fails the test at once instead of
            // skewing later asserts.
            Assert.Equal(1, BP_AddFilter(path, (uint)flags, whitelist, (uint)whitelist.Length));
        }

        [Fact]
        public void InstallAndUninstall()
        {
            Assert.False(protector.Installed);
            Assert.True(protector.Install());
            Assert.True(protector.Installed);
            // A second Install or Uninstall in the same state returns false.
            Assert.False(protector.Install());
            Assert.True(protector.Uninstall());
            Assert.False(protector.Installed);
            Assert.False(protector.Uninstall());
        }

        [Fact]
        public void StartAndStop()
        {
            // Start needs an installed back end, so it fails right after the constructor's reset.
            Assert.False(protector.Start());
            protector.Install();
            Assert.True(protector.Start());
            Assert.True(protector.Started);
            Assert.True(protector.Stop());
            Assert.False(protector.Started);
            Assert.False(protector.Stop());
        }

        [Fact]
        public void FiltersListsTheBackEndsFiltersInOrder()
        {
            Add(@"C:\Data", FilterFlags.AllowReadOnly, "backup.exe", "explorer.exe");
            Add(@"\device\mup\srv\share", 0, "sync.exe");

            ProtectorFilter[] filters = protector.Filters.ToArray();

            Assert.Equal(new[] { @"C:\Data", @"\device\mup\srv\share" }, filters.Select(f => f.Path));
            Assert.Equal(@"C:\Data (R/O) -> backup.exe,explorer.exe", filters[0].ToString());
            Assert.Equal(@"\\srv\share (All) -> sync.exe", filters[1].ToString());
        }

        [Fact]
        public void GetFilterIdMatchesNormalisedPaths()
        {
            Add(@"C:\Data", 0);
            Add(@"\device\mup\srv\share", 0);

            // Index 1 is the second filter added; the key's path, in UNC form and a different
            // case, still matches the stored \device\mup path.
            Assert.Equal(1, protector.GetFilterId(ProtectorFilterTests.Filter(@"\\SRV\share", 0)));
            Assert.Equal(Protector.FilterNotFound, protector.GetFilterId(ProtectorFilterTests.Filter(@"C:\Other", 0)));
        }

        [Fact]
        public void DeleteFilterRemovesTheFilterAtItsIndex()
        {
            Add(@"C:\A", 0);
            Add(@"C:\B", 0);
            Add(@"C:\C", 0);

            Assert.True(protector.DeleteFilter(1));
            Assert.Equal(new[] { @"C:\A", @"C:\C" }, protector.Filters.Select(f => f.Path));
            // After the delete only indices 0 and 1 remain, so index 2 is out of range and returns
            // false.
            Assert.False(protector.DeleteFilter(2));
        }

        [Fact]
        public void DeleteAllFiltersEmptiesTheTable()
        {
            Add(@"C:\A", 0);
            Add(@"C:\B", 0);

            Assert.True(protector.DeleteAllFilters());
            Assert.Empty(protector.Filters);
        }

        // Dispose unregisters the log callback for the rest of the process: no other test listens to Log.
        [Fact]
        public void LogHearsTheBackEndUntilDisposed()
        {
            List<(LogLevel, string)> heard = new List<(LogLevel, string)>();
            Protector.LogEvent handler = (lvl, msg) => heard.Add((lvl, msg));
            protector.Log += handler;
            try
            {
                protector.Install();
                // The second Install fails and logs an error; after Dispose, Uninstall logs
                // nothing, so exactly two entries are heard.
                protector.Install();
                protector.Dispose();
                protector.Uninstall();
            }
            finally
            {
                // The handler is removed in finally so it leaves the shared instance even if a
                // call throws.
                protector.Log -= handler;
            }

            Assert.Equal(new[] { (LogLevel.Info, "Installed"), (LogLevel.Error, "Cannot install: already installed") }, heard);
        }
    }
}
