/*
 * Drives the protector wrapper from the command line. It installs and starts the protector and
 * adds one filter for each argument triple through the back end's own entry point. It then lists
 * the filters, looks up and deletes the filter for the first path, and finally clears the table,
 * stops, uninstalls and disposes. Each step prints the wrapper's result, and the back end's log
 * lines appear in between.
 */
using System;
using System.Runtime.InteropServices;
using ProtectorWrapper;

namespace ProtectorExample
{
    internal static class Program
    {
        // The back end's configuration side: here, the stand-in's (stubs/BackEndProtector).
        [DllImport("BackEndProtector", CharSet = CharSet.Unicode)]
        private static extern int BP_AddFilter(string path, uint flags, string[] whitelist, uint count);

        private static void PrintFilters(Protector protector)
        {
            Console.WriteLine("Filters:");
            foreach (ProtectorFilter filter in protector.Filters)
                Console.WriteLine(String.Format("  {0}", filter));
        }

        private static int Main(string[] args)
        {
            // Arguments come in triples of path, mode and whitelist: 3 or 6 arguments pass, while
            // 0, 4 or 5 print the usage.
            if (args.Length == 0 || args.Length % 3 != 0)
            {
                Console.WriteLine("Usage: ProtectorExample PATH R/O|All WHITELIST [PATH R/O|All WHITELIST]...");
                Console.WriteLine("  WHITELIST: comma-separated, e.g. backup.exe,explorer.exe");
                return 1;
            }

            Protector protector = Protector.Instance;
            // The handler is subscribed before Install, so the back end's messages about each
            // later step are printed as well.
            protector.Log += (lvl, msg) => Console.WriteLine(String.Format("  log [{0}] {1}", lvl, msg));

            Console.WriteLine(String.Format("Installed: {0}, Started: {1}", protector.Installed, protector.Started));
            Console.WriteLine(String.Format("Install: {0}", protector.Install()));
            Console.WriteLine(String.Format("Start: {0}", protector.Start()));
            Console.WriteLine(String.Format("Installed: {0}, Started: {1}", protector.Installed, protector.Started));

            for (int i = 0; i < args.Length; i += 3)
            {
                // Empty entries are dropped, so "a.exe,,b.exe" gives two names and "," gives an
                // empty whitelist with count 0.
                string[] whitelist = args[i + 2].Split(',', StringSplitOptions.RemoveEmptyEntries);
                // Only the exact text "R/O" sets AllowReadOnly; "All", or any other text such as
                // "r/o", leaves the flags at 0, which allows all access.
                uint flags = args[i + 1] == "R/O" ? (uint)FilterFlags.AllowReadOnly : 0;
                BP_AddFilter(args[i], flags, whitelist, (uint)whitelist.Length);
            }
            PrintFilters(protector);

            // Only Path is set, because GetFilterId matches on the normalised path.
            ProtectorFilter first = new ProtectorFilter();
            first.Path = args[0];
            int id = protector.GetFilterId(first);
            Console.WriteLine(String.Format("GetFilterId({0}): {1}", first.Path, id));
            Console.WriteLine(String.Format("DeleteFilter({0}): {1}", id, protector.DeleteFilter((uint)id)));
            PrintFilters(protector);
            // The second lookup runs after the delete, so its result can be compared with
            // FilterNotFound.
            Console.WriteLine(String.Format("GetFilterId({0}): {1} (FilterNotFound: {2})", first.Path, protector.GetFilterId(first), Protector.FilterNotFound));

            Console.WriteLine(String.Format("DeleteAllFilters: {0}", protector.DeleteAllFilters()));
            Console.WriteLine(String.Format("Stop: {0}", protector.Stop()));
            Console.WriteLine(String.Format("Uninstall: {0}", protector.Uninstall()));
            protector.Dispose();
            Console.WriteLine("Disposed");
            return 0;
        }
    }
}
