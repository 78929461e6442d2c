/*
 * Holds one protector filter, made of a path, flag bits and a whitelist of strings, and compares
 * filters. Paths are compared ignoring case after the \device\mup prefix is mapped to UNC form.
 * Settings are compared by flags and by an ordered, case-insensitive whitelist.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Text;

namespace ProtectorWrapper
{
    public class ProtectorFilter : IDisposable
    {
        string _path;
        List<string> _whitelist;
        uint _flags;
        string mupPrefix = @"\device\mup";

        public ProtectorFilter()
        {
            _flags = 0;
            _path = "";
            _whitelist = new List<string>();
        }

        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        public string NormalisedPath
        {
            get
            {
                // Example: \Device\Mup\server\share matches once lowered, and \ plus the rest of
                // the original path gives \\server\share with the rest's casing kept; any other
                // path is returned unchanged.
                if (_path.ToLower().StartsWith(mupPrefix))
                {
                    return @"\" + _path.Substring(mupPrefix.Length);
                }
                return _path;
            }
        }

        public List<string> Whitelist
        {
            get { return _whitelist; }
            set { _whitelist = value; }
        }

        public FilterFlags Flags
        {
            get { return (FilterFlags)_flags; }
            set { _flags = (uint)value; }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Only the exact AllowReadOnly value prints R/O; any other flag value, combined or
            // not, prints All, giving for example C:\data (R/O) -> a.exe,b.exe.
            string flags = Flags == FilterFlags.AllowReadOnly ? "R/O" : "All";
            sb.Append(String.Format("{0} ({1}) -> ", NormalisedPath, flags));
            sb.Append(String.Join(",", Whitelist));
            return sb.ToString();
        }

        public static bool operator ==(ProtectorFilter val1, ProtectorFilter val2)
        {
            // Equal means the same normalised path ignoring case, plus matching flags and
            // whitelist.
            return String.Equals(val1.NormalisedPath, val2.NormalisedPath, StringComparison.OrdinalIgnoreCase) && SettingsMatch(val1, val2);
        }

        public static bool operator !=(ProtectorFilter val1, ProtectorFilter val2)
        {
            return !(val1 == val2);
        }

        public static bool PathsMatch(ProtectorFilter val1, ProtectorFilter val2)
        {
            return String.Equals(val1.NormalisedPath, val2.NormalisedPath, StringComparison.OrdinalIgnoreCase);
        }

        public static bool SettingsMatch(ProtectorFilter val1, ProtectorFilter val2)
        {
            return val1.Flags == val2.Flags && WhitelistsMatch(val1, val2);
        }

        public static bool WhitelistsMatch(ProtectorFilter val1, ProtectorFilter val2)
        {
            // Whitelists must match entry by entry in the same order, ignoring case, so the same
            // entries in another order are not equal; scanning backwards does not change the
            // result.
            if (val1.Whitelist.Count != val2.Whitelist.Count)
                return false;

            for (int i = val1.Whitelist.Count - 1; i >= 0; --i)
            {
                if (!String.Equals(val1.Whitelist[i], val2.Whitelist[i], StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
