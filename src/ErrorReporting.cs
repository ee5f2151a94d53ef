/*
 * Defines a one-operation WCF contract for sending an error sample, the client that calls it, and
 * the sample and reply shapes. The caller builds the client from a binding and an address;
 * Helper.GetBinding, for example, picks transport security for an https: address.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

// The service reference to ErrorReporting.svc, written by hand in the shape of a generated proxy.
namespace ZpsCOMLib.ErrorReporting
{
    [ServiceContract]
    public interface IErrorReporting
    {
        [OperationContract] ReportErrorResponse ReportError(ErrorSample sample);
    }

    public class ErrorReportingClient : ClientBase<IErrorReporting>, IErrorReporting
    {
        public ErrorReportingClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        /// <summary>
        /// Forwards straight to the channel, which ClientBase opens on the first call, and a
        /// transport failure surfaces as an exception rather than as a reply code.
        /// </summary>
        public ReportErrorResponse ReportError(ErrorSample sample) => Channel.ReportError(sample);
    }

    public class ErrorSample
    {
        public string App { get; set; }
        public string Group { get; set; }
        public DateTime DateTime { get; set; }
        public SampleAccount Account { get; set; }
        public string Request { get; set; }
        public string History { get; set; }
        public string Info { get; set; }
        public ErrorException Exception { get; set; }

        public class SampleAccount
        {
            public string Token { get; set; }
        }

        public class ErrorException
        {
            public string Message { get; set; }
            public string Report { get; set; }
            public string Type { get; set; }
            public string Source { get; set; }
        }
    }

    public class ReportErrorResponse
    {
        public ResponseCode Code { get; set; }

        public enum ResponseCode { Ok, Ignored, Disabled }
    }
}
