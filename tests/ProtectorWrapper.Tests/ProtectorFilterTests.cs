/*
 * Unit tests for ProtectorFilter on its own, with no back end involved. They cover how a path is
 * normalised, how ToString formats a filter, and which fields equality and WhitelistsMatch
 * compare, and with what case rule.
 */
using System.Collections.Generic;
using ProtectorWrapper;
using Xunit;

namespace ProtectorWrapper.Tests
{
    public class ProtectorFilterTests
    {
        /// <summary>
        /// This helper is internal and static so that ProtectorTests can build lookup keys the same
        /// way; the whitelist is copied into a new list.
        /// </summary>
        internal static ProtectorFilter Filter(string path, FilterFlags flags, params string[] whitelist)
        {
            ProtectorFilter filter = new ProtectorFilter();
            filter.Path = path;
            filter.Flags = flags;
            filter.Whitelist = new List<string>(whitelist);
            return filter;
        }

        [Fact]
        public void NormalisedPathTurnsTheMupPrefixIntoAUncPath()
        {
            Assert.Equal(@"\\srv\share", Filter(@"\device\mup\srv\share", 0).NormalisedPath);
            // The \Device\MUP prefix is found whatever its case, and a drive path is left
            // unchanged.
            Assert.Equal(@"\\srv\share", Filter(@"\Device\MUP\srv\share", 0).NormalisedPath);
            Assert.Equal(@"C:\Data", Filter(@"C:\Data", 0).NormalisedPath);
        }

        [Fact]
        public void ToStringShowsNormalisedPathFlagsAndWhitelist()
        {
            // The format is the normalised path, then (R/O) or (All) from the flags, then the
            // whitelist joined by commas.
            Assert.Equal(@"C:\Data (R/O) -> backup.exe,explorer.exe", Filter(@"C:\Data", FilterFlags.AllowReadOnly, "backup.exe", "explorer.exe").ToString());
            Assert.Equal(@"\\srv\share (All) -> sync.exe", Filter(@"\device\mup\srv\share", 0, "sync.exe").ToString());
        }

        [Fact]
        public void EqualityIgnoresPathCaseButNotFlagsOrWhitelist()
        {
            ProtectorFilter filter = Filter(@"\device\mup\srv\share", FilterFlags.AllowReadOnly, "sync.exe");

            // Paths are compared after normalisation and whitelist names ignore case, so the MUP
            // form equals \\SRV\Share with SYNC.EXE.
            Assert.True(filter == Filter(@"\\SRV\Share", FilterFlags.AllowReadOnly, "SYNC.EXE"));
            Assert.False(filter != Filter(@"\\SRV\Share", FilterFlags.AllowReadOnly, "SYNC.EXE"));
            Assert.True(filter != Filter(@"\\srv\other", FilterFlags.AllowReadOnly, "sync.exe"));
            Assert.True(filter != Filter(@"\\srv\share", 0, "sync.exe"));
            Assert.True(filter != Filter(@"\\srv\share", FilterFlags.AllowReadOnly, "backup.exe"));
        }

        [Fact]
        public void WhitelistsMatchComparesCountAndOrderIgnoringCase()
        {
            ProtectorFilter filter = Filter(@"C:\Data", 0, "a.exe", "b.exe");

            Assert.True(ProtectorFilter.WhitelistsMatch(filter, Filter(@"D:\Other", 0, "A.EXE", "b.exe")));
            // A shorter list fails on count, and the same names in swapped order fail on order;
            // the paths play no part.
            Assert.False(ProtectorFilter.WhitelistsMatch(filter, Filter(@"C:\Data", 0, "a.exe")));
            Assert.False(ProtectorFilter.WhitelistsMatch(filter, Filter(@"C:\Data", 0, "b.exe", "a.exe")));
        }
    }
}
