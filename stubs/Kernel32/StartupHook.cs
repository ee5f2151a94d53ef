// Stand-in for kernel32's WaitForSingleObject (with kernel32.c): a startup hook, named in each
// app's STARTUP_HOOKS runtime option, that sets the callback through which the native
// WaitForSingleObject waits on a wait handle wrapped around the raw handle.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

internal unsafe class StartupHook
{
    const uint INFINITE = 0xFFFFFFFF;
    const uint WAIT_OBJECT_0 = 0x00000000;
    const uint WAIT_TIMEOUT = 0x00000102;

    [DllImport("kernel32.dll")]
    static extern void SetWaitCallback(delegate* unmanaged<IntPtr, uint, uint> callback);

    public static void Initialize()
    {
        SetWaitCallback(&WaitForSingleObject);
    }

    [UnmanagedCallersOnly]
    static uint WaitForSingleObject(IntPtr handle, uint milliseconds)
    {
        using (var wait = new ManualResetEvent(false))
        {
            var own = wait.SafeWaitHandle;
            wait.SafeWaitHandle = new SafeWaitHandle(handle, false);
            own.Dispose();
            return wait.WaitOne(milliseconds == INFINITE ? Timeout.Infinite : (int)milliseconds) ? WAIT_OBJECT_0 : WAIT_TIMEOUT;
        }
    }
}
