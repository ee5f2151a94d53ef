// Stand-in for the error-reporting web service ErrorReporting.svc: serves ReportError on the http
// address given as its argument, writes one line per received sample, and answers Ok.
using System;
using System.ServiceModel;
using System.Threading;
using ZpsCOMLib.ErrorReporting;

new ServiceHost(new Collector(), typeof(IErrorReporting)).Open(args[0]);
Console.WriteLine("Listening on {0}", args[0]);
Thread.Sleep(Timeout.Infinite);

class Collector : IErrorReporting
{
    public ReportErrorResponse ReportError(ErrorSample sample)
    {
        Console.WriteLine("{0} {1} {2}: {3} | Request: {4}", sample.App, sample.Group,
            sample.Exception?.Type, sample.Exception?.Message, sample.Request);
        return new ReportErrorResponse() { Code = ReportErrorResponse.ResponseCode.Ok };
    }
}
