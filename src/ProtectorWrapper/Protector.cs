/*
 * Wraps a native file system protector as one shared object. Status, install, start, stop and
 * filter calls go straight to NativeMethods, and a native 1 is read as true. Filters are read by
 * id from 0 up to the native count and rebuilt as ProtectorFilter objects, which GetFilterId
 * searches by path. Construction registers a native log callback that raises Log, and Cleanup,
 * reached from Dispose or the finalizer, unregisters it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using Common;

namespace ProtectorWrapper
{
    public partial class Protector : IDisposable
    {
        private LogEvent _log;

        /// <summary>
        /// Synchronized accessors lock on the instance, so concurrent subscribes and unsubscribes
        /// cannot lose one another's handlers.
        /// </summary>
        public virtual event LogEvent Log
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _log = (LogEvent)Delegate.Combine(_log, value);
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _log = (LogEvent)Delegate.Remove(_log, value);
            }
        }

        protected virtual void raise_Log(LogLevel lvl, string msg)
        {
            // The field is read once, so a concurrent remove cannot cause a null reference; with
            // no subscribers the message is dropped.
            _log?.Invoke(lvl, msg);
        }

        public static int FilterNotFound = -1;

        /// <summary>
        /// Built during type initialisation, so the native log callback is registered before
        /// Instance is first used.
        /// </summary>
        private static Protector instance = new Protector();
        public static Protector Instance { get { return instance; } }

        public delegate void LogEvent(LogLevel lvl, string msg);

        private unsafe delegate void GetLogCallbackDelegate(BP_LOG_LEVEL lvl, char* msg);
        /// <summary>
        /// Native code keeps only a function pointer to this delegate, so the field and the
        /// GCHandle keep it from being collected while the back end may still call it.
        /// </summary>
        private GetLogCallbackDelegate delegateCallbackLogging;
        private GCHandle gchCallbackLogging;

        private unsafe Protector()
        {
            delegateCallbackLogging = new GetLogCallbackDelegate(Logger);
            gchCallbackLogging = GCHandle.Alloc(delegateCallbackLogging);
            NativeMethods.BP_SetLogProc(Marshal.GetFunctionPointerForDelegate(delegateCallbackLogging).ToInt64());
        }

        private void Cleanup()
        {
            // The native log procedure is cleared before the handle is freed, so the back end
            // stops calling the delegate before it can be collected; the IsAllocated check keeps a
            // second Cleanup from freeing the handle again.
            NativeMethods.BP_SetLogProc(0L);
            if (gchCallbackLogging.IsAllocated)
                gchCallbackLogging.Free();
        }

        /// <summary>
        /// Indicates if the back end file system protector is installed.
        /// </summary>
        public bool Installed
        {
            // Only a native result of exactly 1 is true; any other value is false, the same as in
            // the methods below.
            get { return NativeMethods.BP_IsInstalled() == 1 ? true : false; }
        }

        /// <summary>
        /// Indicates if the back end file system protector is started.
        /// </summary>
        public bool Started
        {
            get { return NativeMethods.BP_IsServiceStarted() == 1 ? true : false; }
        }

        /// <summary>
        /// Installs the back end file system protector.
        /// </summary>
        /// <returns>True on success.</returns>
        public bool Install()
        {
            return NativeMethods.BP_Install() == 1 ? true : false;
        }

        /// <summary>
        /// Uninstalls the back end file system protector.
        /// </summary>
        /// <returns>True on success.</returns>
        public bool Uninstall()
        {
            return NativeMethods.BP_Uninstall() == 1 ? true : false;
        }

        /// <summary>
        /// Starts the back end file system protector.
        /// </summary>
        /// <returns>True on success.</returns>
        public bool Start()
        {
            return NativeMethods.BP_StartService() == 1 ? true : false;
        }

        /// <summary>
        /// Stops the back end file system protector.
        /// </summary>
        /// <returns>True on success.</returns>
        public bool Stop()
        {
            return NativeMethods.BP_StopService() == 1 ? true : false;
        }

        /// <summary>
        /// Deletes a filter at a specific index.
        /// </summary>
        /// <param name="id">Index of filter to delete</param>
        /// <returns>True on success.</returns>
        public bool DeleteFilter(uint id)
        {
            return NativeMethods.BP_DeleteFilter(id) == 1 ? true : false;
        }

        public bool DeleteAllFilters()
        {
            uint count = NativeMethods.BP_GetNumFilters();
            for (uint i = 0; i < count; i++)
            {
                // Index 0 is deleted count times, relying on the back end shifting the remaining
                // filters down after each delete; i only numbers the failure message.
                if (NativeMethods.BP_DeleteFilter(0) == 0)
                    throw new Exception(String.Format("Failed to delete filter {0}", i));
            }
            return true;
        }

        public int GetFilterId(ProtectorFilter filter)
        {
            int i = 0;
            // Positions here equal native ids because Filters reads ids in order; only paths are
            // compared, and the first match wins.
            foreach (var f in Filters)
            {
                if (ProtectorFilter.PathsMatch(f, filter))
                    return i;
                i++;
            }
            return FilterNotFound;
        }

        private unsafe ProtectorFilter GetFilter(uint id)
        {
            char* path;
            uint flags;
            char** whitelist;
            uint count;
            // The native call fills the path, flag bits, whitelist array and its length; each
            // char* is copied into a managed string up to its terminating null.
            if (NativeMethods.BP_GetFilter(id, &path, &flags, &whitelist, &count) == 0)
                throw new Exception(String.Format("Failed to get filter {0}", id));

            ProtectorFilter filter = new ProtectorFilter();
            filter.Path = new string(path);
            filter.Flags = (FilterFlags)flags;
            for (uint i = 0; i < count; i++)
                filter.Whitelist.Add(new string(whitelist[i]));
            return filter;
        }

        /// <summary>
        /// Gets a list of directory -> whitelist filters set on the back end. 
        /// </summary>
        public IEnumerable<ProtectorFilter> Filters
        {
            get
            {
                // Each read queries the back end afresh and returns a new list.
                uint count = NativeMethods.BP_GetNumFilters();
                List<ProtectorFilter> list = new List<ProtectorFilter>((int)count);
                for (uint i = 0; i < count; i++)
                {
                    list.Add(GetFilter(i));
                }
                return list;
            }
        }

        private unsafe void Logger(BP_LOG_LEVEL lvl, char* msg)
        {
            // The native level is cast straight to LogLevel, so each native level maps to the
            // LogLevel with the same number.
            raise_Log((LogLevel)lvl, new string(msg));
        }

        private void OnLog(LogLevel lvl, string msg)
        {
            raise_Log(lvl, msg);
        }

        /// <summary>
        /// Reached only when Dispose was not called, since Dispose suppresses finalization.
        /// </summary>
        ~Protector()
        {
            Cleanup();
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            Cleanup();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
