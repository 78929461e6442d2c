/*
 * Supporting types for native interop. A marshal context disposes the objects it has collected.
 * UnicodeStringMarshaler keeps an unmanaged UTF-16 copy of a string until disposed. A 16-byte
 * exception pointer struct hands its copy and destroy operations to native code. A module
 * uninitializer runs registered handlers when the application domain unloads or the process exits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;

namespace msclr.interop
{
    internal class context_node_base
    {
        public context_node_base() { }
        public static bool _Needs_Context = true;
    }

    internal class marshal_context : IDisposable
    {
        public class ContextScope
        {
            public ContextScope() { }
        }

        internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

        public marshal_context() { }

        private void CleanUp()
        {
            // Disposes the collected objects in list order; entries that are not IDisposable are
            // skipped, and the list itself is not cleared.
            LinkedList<object>.Enumerator enumerator = _clean_up_list.GetEnumerator();
            if (enumerator.MoveNext())
            {
                do
                {
                    IDisposable disposable = enumerator.Current as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                } while (enumerator.MoveNext());
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only an explicit Dispose cleans up; with disposing false nothing runs.
            if (disposing)
            {
                CleanUp();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal class UnmanagedBuffer : context_node_base, IDisposable
    {
        private unsafe sbyte* _ptr;

        private unsafe void Release()
        {
            NativeMethods.Free(_ptr);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose(bool disposing)
        {
            if (disposing)
            {
                NativeMethods.Free(_ptr);
            }
            else
            {
                Release();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal class UnicodeStringMarshaler : context_node_base, IDisposable
    {
        private IntPtr _ip;

        public unsafe UnicodeStringMarshaler(char** _to_object, string _from_object)
        {
            // Copies the string into unmanaged UTF-16 memory with a terminating null and writes
            // its address into the caller's pointer, which stays valid until this object is
            // disposed; a null string yields a zero pointer, which FreeBuffer skips.
            _ip = Marshal.StringToHGlobalUni(_from_object);
            *_to_object = (char*)_ip.ToPointer();
        }

        private void FreeBuffer()
        {
            if (_ip != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_ip);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            FreeBuffer();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

namespace std
{
    /// <summary>
    /// Fixed at 16 bytes with sequential layout; its contents are copied and destroyed through the
    /// native functions below.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct exception_ptr
    {
        private long adj;

        public static unsafe void CopyExceptionPtr(exception_ptr* _from, exception_ptr* _to)
        {
            NativeMethods.__ExceptionPtrCopy(_from, _to);
        }

        public static unsafe void DestroyExceptionPtr(exception_ptr* ptr)
        {
            NativeMethods.__ExceptionPtrDestroy(ptr);
        }
    }
}

namespace CrtImplementationDetails
{
    internal class ModuleUninitializer : Stack
    {
        private static object @lock;

        internal static ModuleUninitializer _ModuleUninitializer;

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            // PrepareDelegate readies the handler ahead of time so it can run on the constrained
            // shutdown path; lockTaken ensures Monitor.Exit runs only if the lock was acquired.
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockTaken);
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            // The lock is created before the singleton, so it exists before any handler can be
            // added through it.
            @lock = new object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            // One handler is subscribed to both domain unload and process exit.
            EventHandler handler = new EventHandler(SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }

        [SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockTaken);
                // A Stack enumerates the last-pushed item first, so handlers run in reverse order
                // of registration; the lock is held throughout, so AddHandler calls on other
                // threads wait until all have run.
                IEnumerator handlers = GetEnumerator();
                try
                {
                    while (handlers.MoveNext())
                    {
                        ((EventHandler)handlers.Current)(source, arguments);
                    }
                }
                finally
                {
                    IDisposable disposable = handlers as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }
    }

    /// <summary>
    /// Carries the standard serialization constructor that a Serializable exception needs.
    /// </summary>
    [Serializable]
    internal class OpenMPWithMultipleAppdomainsException : Exception
    {
        protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public OpenMPWithMultipleAppdomainsException()
        {
        }
    }
}
