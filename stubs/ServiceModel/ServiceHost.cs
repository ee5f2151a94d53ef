// Stand-in for the server side of WCF, which no NuGet package serves: serves one object through
// its contract interface on a net.pipe address (binary messages, as NetNamedPipeBinding sends
// them) or on an http address (SOAP 1.1 text, as BasicHttpBinding sends it). The method is picked
// by the body's wrapper element; parameters and results go through DataContractSerializer.
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace System.ServiceModel
{
    public class ServiceHost
    {
        readonly object service;
        readonly Type contract;
        readonly string ns;

        /// <summary>
        /// The WCF ServiceHost takes the service object with base addresses, and contracts come
        /// with endpoints added later; this stub fixes the one contract at construction.
        /// </summary>
        public ServiceHost(object service, Type contract)
        {
            this.service = service;
            this.contract = contract;
            ns = contract.GetCustomAttribute<ServiceContractAttribute>().Namespace ?? "http://tempuri.org/";
        }

        /// <summary>
        /// Raised before each call is served.
        /// </summary>
        public event Action Called;

        /// <summary>
        /// Starts serving on address and returns at once.
        /// </summary>
        public void Open(string address)
        {
            // WCF's Open takes no address and serves the endpoints added beforehand, while each
            // call to this stub's Open starts its own listener.
            var uri = new Uri(address);
            if (uri.Scheme == "net.pipe")
            {
                Task.Run(() => ServePipe(PipeFraming.PipeName(uri)));
            }
            else
            {
                var listener = new HttpListener();
                // Only scheme, host and port are registered, so any path on that port reaches this
                // service, whereas WCF listens at the endpoint's address.
                listener.Prefixes.Add(uri.GetLeftPart(UriPartial.Authority) + "/");
                listener.Start();
                Task.Run(() => ServeHttp(listener));
            }
        }

        async Task ServePipe(string name)
        {
            var encoder = PipeFraming.CreateEncodingElement().CreateMessageEncoderFactory().Encoder;
            Func<NamedPipeServerStream> listen = () => new NamedPipeServerStream(name, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            var next = listen();
            while (true)
            {
                await next.WaitForConnectionAsync();
                var pipe = next;
                // The next instance is made before the connected one can close: the pipe goes away
                // while no instance holds it.
                next = listen();
                _ = Task.Run(() =>
                {
                    using (pipe)
                    {
                        var request = PipeFraming.Read(pipe, encoder);
                        if (request != null)
                        {
                            PipeFraming.Write(pipe, encoder, Dispatch(request));
                        }
                    }
                });
            }
        }

        async Task ServeHttp(HttpListener listener)
        {
            var encoding = new TextMessageEncodingBindingElement(MessageVersion.Soap11, Encoding.UTF8);
            XmlDictionaryReaderQuotas.Max.CopyTo(encoding.ReaderQuotas);
            var encoder = encoding.CreateMessageEncoderFactory().Encoder;
            while (true)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(() =>
                {
                    var reply = Dispatch(encoder.ReadMessage(context.Request.InputStream, int.MaxValue, context.Request.ContentType));
                    context.Response.StatusCode = reply.IsFault ? 500 : 200;
                    context.Response.ContentType = encoder.ContentType;
                    encoder.WriteMessage(reply, context.Response.OutputStream);
                    context.Response.Close();
                });
            }
        }

        Message Dispatch(Message request)
        {
            Called?.Invoke();
            MethodInfo method;
            object[] args;
            using (var reader = request.GetReaderAtBodyContents())
            {
                method = contract.GetMethod(reader.LocalName);
                var parameters = method.GetParameters();
                args = new object[parameters.Length];
                var empty = reader.IsEmptyElement;
                reader.ReadStartElement();
                while (!empty && reader.IsStartElement())
                {
                    var parameter = parameters.First(p => p.Name == reader.LocalName);
                    args[parameter.Position] = new DataContractSerializer(parameter.ParameterType, parameter.Name, ns).ReadObject(reader);
                }
            }

            var action = ns + contract.Name + "/" + method.Name + "Response";
            try
            {
                var result = method.Invoke(service, args);
                return Message.CreateMessage(request.Version, action, new ReplyWriter(method, result, ns));
            }
            catch (TargetInvocationException ex)
            {
                // By default WCF replaces the exception text with a generic fault message, but
                // this stub always sends the inner exception's message.
                return Message.CreateMessage(request.Version, new FaultCode("Receiver"), ex.InnerException.Message, action);
            }
        }

        class ReplyWriter : BodyWriter
        {
            readonly MethodInfo method;
            readonly object result;
            readonly string ns;

            public ReplyWriter(MethodInfo method, object result, string ns) : base(true)
            {
                this.method = method;
                this.result = result;
                this.ns = ns;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement(method.Name + "Response", ns);
                if (method.ReturnType != typeof(void))
                {
                    new DataContractSerializer(method.ReturnType, method.Name + "Result", ns).WriteObject(writer, result);
                }
                writer.WriteEndElement();
            }
        }
    }
}
