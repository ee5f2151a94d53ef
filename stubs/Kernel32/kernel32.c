/* Stand-in for kernel32's WaitForSingleObject, which Linux lacks: hands the wait back to .NET
   through the callback that the startup hook in StartupHook.cs sets. */
typedef unsigned int (*wait_callback)(void *handle, unsigned int milliseconds);

static wait_callback callback;

void SetWaitCallback(wait_callback value)
{
    callback = value;
}

unsigned int WaitForSingleObject(void *handle, unsigned int milliseconds)
{
    return callback(handle, milliseconds);
}
