/*
 * Starts the ErrorReporting collector program from the test output folder on a free loopback port
 * and points ApiService at it through ZPS_ERROR_REPORTING_URL. It then provokes several kinds of
 * failure and checks that exactly one report line reaches the collector's standard output. The
 * collector is killed however the test ends.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ZpsCOMLib.Tests
{
    /// <summary>
    /// Reporting is process-wide: it turns off after one failed send and sends at most three
    /// distinct reports in five minutes, so this is the one test that makes reportable failures.
    /// </summary>
    public class ErrorReportingTests
    {
        [Fact]
        public void FailuresReachTheCollectorFilteredAndOnce()
        {
            // Port 0 lets the operating system choose a free port. The listener is stopped at once
            // so the collector can bind that same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = string.Format("http://127.0.0.1:{0}/ErrorReporting.svc", ((IPEndPoint)listener.LocalEndpoint).Port);
            listener.Stop();
            var lines = new BlockingCollection<string>();
            var collector = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ErrorReporting"), url)
            {
                RedirectStandardOutput = true,
            });
            // Lines arrive on a callback thread, and the blocking collection hands them to the
            // test thread. A null line at end of stream is stored as an empty string.
            collector.OutputDataReceived += (sender, e) => lines.Add(e.Data ?? "");
            collector.BeginOutputReadLine();
            try
            {
                // The collector must print a line starting with Listening within 10 s. The URL is
                // set only after that line, so no report can be sent before the collector is up.
                Assert.True(lines.TryTake(out var started, 10000) && started.StartsWith("Listening"));
                Environment.SetEnvironmentVariable("ZPS_ERROR_REPORTING_URL", url);
                var api = new ApiService();
                var folder = new[] { Guid.NewGuid().ToString("N") };
                api.Init("en-US", "token", "device", "log", false, "1.0");
                api.CreateFolder(new string[0], folder[0]);

                // These calls fail with NotFound, with UnknownError from a timeout, and with
                // UnknownError twice from CreateFile with null bytes. Get on the folder is also
                // called. The assertions below expect only the report from the Get call to arrive.
                Assert.Equal(ErrorCode.NotFound, api.GetMetadata(folder, "none").Error.Code);
                Assert.Equal(ErrorCode.UnknownError, api.Timeout(1).Error.Code);
                api.Get(folder);
                Assert.Equal(ErrorCode.UnknownError, api.CreateFile(folder, "no bytes", null).Error.Code);
                Assert.Equal(ErrorCode.UnknownError, api.CreateFile(folder, "no bytes", null).Error.Code);

                // One sample, from the exception itself; its error Response is not sent again.
                Assert.True(lines.TryTake(out var sample, 10000));
                // The whole line must match: a fixed prefix, the exception's type and message, and
                // the failed request with its path joined by slashes.
                Assert.Matches(@"^ZpsX\.CC COM System\.NullReferenceException: Object reference not set to an instance of an object\. \| Request: Get\(/" + folder[0] + @"\)$", sample);
                // Waits one more second for any further line; if one arrives, its text becomes the
                // failure message.
                Assert.False(lines.TryTake(out var more, 1000), more);
            }
            finally
            {
                // Kill runs whether or not the assertions pass, so the collector does not outlive
                // the test.
                collector.Kill();
            }
        }
    }
}
