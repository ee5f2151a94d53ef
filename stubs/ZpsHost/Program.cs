// Stand-in for ZpsHost.exe, the host program: serves WcfServiceLibrary's service on
// net.pipe://localhost/ZpsHost/CC.{version}, prints nothing while it works, and ends itself after
// 75 s without any call (live clients ping every minute).
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using WcfServiceLibrary;
using ZpsCOMLib.WcfService;

// The host outlives the program that started it: it lets go of the standard streams it inherited,
// so that nobody reading them waits for it.
using (var devNull = File.Open("/dev/null", FileMode.Open, FileAccess.ReadWrite))
{
    for (var fd = 0; fd < 3; fd++)
    {
        dup2((int)devNull.SafeFileHandle.DangerousGetHandle(), fd);
    }
}

var lastCall = DateTime.UtcNow;
var host = new ServiceHost(new WcfApiService(), typeof(IWcfApiService));
host.Called += () => lastCall = DateTime.UtcNow;
host.Open(string.Format("net.pipe://localhost/ZpsHost/CC.{0}", args[0].Trim('"')));
while (DateTime.UtcNow - lastCall < TimeSpan.FromSeconds(75))
{
    Thread.Sleep(1000);
}

[DllImport("libc", SetLastError = true)]
static extern int dup2(int oldFd, int newFd);
