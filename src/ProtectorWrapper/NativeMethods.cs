using System.Runtime.InteropServices;

/// <summary>
/// The back end's native log levels, in the same order as Common.LogLevel.
/// </summary>
internal enum BP_LOG_LEVEL
{
    /// <summary>
    /// Keep in step with Common.LogLevel, since both orders must match position for position.
    /// </summary>
    BP_LOG_DEBUG,
    BP_LOG_INFO,
    BP_LOG_WARNING,
    BP_LOG_ERROR
}

/// <summary>
/// The module's native entry points: the back end file system protector (BackEndProtector) and the C++ runtime.
/// </summary>
internal static unsafe class NativeMethods
{
    [DllImport("BackEndProtector")]
    public static extern int BP_IsInstalled();

    [DllImport("BackEndProtector")]
    public static extern int BP_IsServiceStarted();

    [DllImport("BackEndProtector")]
    public static extern int BP_Install();

    [DllImport("BackEndProtector")]
    public static extern int BP_Uninstall();

    [DllImport("BackEndProtector")]
    public static extern int BP_StartService();

    [DllImport("BackEndProtector")]
    public static extern int BP_StopService();

    [DllImport("BackEndProtector")]
    public static extern uint BP_GetNumFilters();

    /// <summary>
    /// Points path and whitelist at the back end's own UTF-16 strings of the filter at index id.
    /// </summary>
    [DllImport("BackEndProtector")]
    public static extern int BP_GetFilter(uint id, char** path, uint* flags, char*** whitelist, uint* count);

    [DllImport("BackEndProtector")]
    public static extern int BP_DeleteFilter(uint id);

    /// <summary>
    /// Registers the log callback by its address; 0 unregisters it.
    /// </summary>
    [DllImport("BackEndProtector")]
    public static extern void BP_SetLogProc(long proc);

    /// <summary>
    /// Only for blocks from the HGlobal allocator. Memory from any other allocator must not come
    /// here.
    /// </summary>
    public static void Free(void* ptr)
    {
        Marshal.FreeHGlobal((System.IntPtr)ptr);
    }

    /// <summary>
    /// These two come from the Visual C++ runtime, which must be loadable when first called.
    /// </summary>
    [DllImport("msvcp140")]
    public static extern void __ExceptionPtrCopy(void* from, void* to);

    [DllImport("msvcp140")]
    public static extern void __ExceptionPtrDestroy(void* ptr);
}
