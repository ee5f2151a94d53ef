// Stand-in for WCF's NetNamedPipeBinding (client side), which no NuGet package serves on Linux.
// Each request travels as one binary-encoded message over a .NET named pipe (a Unix socket here)
// named after the address path, with one connection per request.
using System.IO.Pipes;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using System.Xml;

namespace System.ServiceModel
{
    public class NetNamedPipeBinding : Binding
    {
        public long MaxReceivedMessageSize { get; set; } = 65536;

        public override string Scheme => "net.pipe";

        public override BindingElementCollection CreateBindingElements()
        {
            // MaxReceivedMessageSize only reaches the transport element, and Read accepts a reply
            // of any length, whereas WCF's own net.pipe transport rejects a larger message with a
            // quota error.
            return new BindingElementCollection
            {
                PipeFraming.CreateEncodingElement(),
                new PipeTransportBindingElement() { MaxReceivedMessageSize = MaxReceivedMessageSize },
            };
        }
    }

    class PipeTransportBindingElement : TransportBindingElement
    {
        public PipeTransportBindingElement() { }

        PipeTransportBindingElement(PipeTransportBindingElement other) : base(other) { }

        public override string Scheme => "net.pipe";

        public override BindingElement Clone() => new PipeTransportBindingElement(this);

        public override bool CanBuildChannelFactory<TChannel>(BindingContext context) => typeof(TChannel) == typeof(IRequestChannel);

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
        {
            // The encoding element of the binding adds itself to the parameters before the transport builds.
            var encoding = context.BindingParameters.Find<MessageEncodingBindingElement>();
            return (IChannelFactory<TChannel>)new PipeChannelFactory(context.Binding, encoding.CreateMessageEncoderFactory().Encoder);
        }
    }

    class PipeChannelFactory : ChannelFactoryBase<IRequestChannel>
    {
        public readonly MessageEncoder Encoder;

        public PipeChannelFactory(IDefaultCommunicationTimeouts timeouts, MessageEncoder encoder) : base(timeouts)
        {
            Encoder = encoder;
        }

        protected override IRequestChannel OnCreateChannel(EndpointAddress address, Uri via) => new PipeRequestChannel(this, address, via);

        protected override void OnOpen(TimeSpan timeout) { }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => PipeFraming.Begin(() => true, callback, state);

        protected override void OnEndOpen(IAsyncResult result) { }
    }

    class PipeRequestChannel : ChannelBase, IRequestChannel
    {
        readonly PipeChannelFactory factory;

        public PipeRequestChannel(PipeChannelFactory factory, EndpointAddress address, Uri via) : base(factory)
        {
            this.factory = factory;
            RemoteAddress = address;
            Via = via ?? address.Uri;
        }

        public EndpointAddress RemoteAddress { get; }

        public Uri Via { get; }

        public Message Request(Message message) => Request(message, DefaultSendTimeout);

        /// <summary>
        /// Throws EndpointNotFoundException at once when nobody serves the pipe. The timeout is not
        /// applied: ApiService sets it to TimeSpan.MaxValue.
        /// </summary>
        public Message Request(Message message, TimeSpan timeout)
        {
            using (var pipe = new NamedPipeClientStream(".", PipeFraming.PipeName(Via), PipeDirection.InOut))
            {
                try
                {
                    pipe.Connect(0);
                }
                catch (Exception ex) when (ex is TimeoutException || ex is System.IO.IOException)
                {
                    throw new EndpointNotFoundException(string.Format("There was no endpoint listening at {0}.", Via), ex);
                }

                RemoteAddress.ApplyTo(message);
                PipeFraming.Write(pipe, factory.Encoder, message);
                var reply = PipeFraming.Read(pipe, factory.Encoder);
                if (reply == null)
                {
                    throw new CommunicationException(string.Format("The pipe {0} was closed before the reply.", Via));
                }
                return reply;
            }
        }

        public IAsyncResult BeginRequest(Message message, AsyncCallback callback, object state) => BeginRequest(message, DefaultSendTimeout, callback, state);

        public IAsyncResult BeginRequest(Message message, TimeSpan timeout, AsyncCallback callback, object state)
        {
            return PipeFraming.Begin(() => Request(message, timeout), callback, state);
        }

        public Message EndRequest(IAsyncResult result) => ((Task<Message>)result).GetAwaiter().GetResult();

        protected override void OnAbort() { }

        protected override void OnClose(TimeSpan timeout) { }

        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) => PipeFraming.Begin(() => true, callback, state);

        protected override void OnEndClose(IAsyncResult result) { }

        protected override void OnOpen(TimeSpan timeout) { }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => PipeFraming.Begin(() => true, callback, state);

        protected override void OnEndOpen(IAsyncResult result) { }
    }

    /// <summary>
    /// What both halves share: the pipe name of an address, the encoding, and the framing of one
    /// message as its length (4 bytes) and its bytes.
    /// </summary>
    static class PipeFraming
    {
        static readonly BufferManager buffers = BufferManager.CreateBufferManager(0, 0);

        /// <summary>
        /// The pipe name comes straight from the address path, e.g. the path /a/b gives a.b,
        /// whereas WCF's net.pipe listener publishes a generated pipe name for the address, which
        /// clients look up.
        /// </summary>
        public static string PipeName(Uri address) => address.AbsolutePath.Trim('/').Replace('/', '.');

        public static BinaryMessageEncodingBindingElement CreateEncodingElement()
        {
            var element = new BinaryMessageEncodingBindingElement();
            // Every reader quota is raised to its maximum, whereas a new WCF encoding element
            // starts with limits such as 8192 characters per string.
            XmlDictionaryReaderQuotas.Max.CopyTo(element.ReaderQuotas);
            return element;
        }

        public static void Write(IO.Stream stream, MessageEncoder encoder, Message message)
        {
            var bytes = encoder.WriteMessage(message, int.MaxValue, buffers);
            // The length prefix is 4 bytes in machine byte order, whereas WCF's net.pipe transport
            // uses its own record framing, so only a peer that frames messages the same way can
            // answer.
            stream.Write(BitConverter.GetBytes(bytes.Count), 0, 4);
            stream.Write(bytes.Array, bytes.Offset, bytes.Count);
            stream.Flush();
        }

        /// <summary>
        /// Null when the other side closed the pipe before a whole message came.
        /// </summary>
        public static Message Read(IO.Stream stream, MessageEncoder encoder)
        {
            var length = new byte[4];
            if (!ReadAll(stream, length))
            {
                return null;
            }
            var bytes = new byte[BitConverter.ToInt32(length, 0)];
            return ReadAll(stream, bytes) ? encoder.ReadMessage(new ArraySegment<byte>(bytes), buffers) : null;
        }

        static bool ReadAll(IO.Stream stream, byte[] buffer)
        {
            try
            {
                stream.ReadExactly(buffer);
                return true;
            }
            catch (IO.EndOfStreamException)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs work on the pool as an IAsyncResult (a Task) whose AsyncState is state.
        /// </summary>
        public static Task<T> Begin<T>(Func<T> work, AsyncCallback callback, object state)
        {
            var task = Task.Factory.StartNew(_ => work(), state);
            if (callback != null)
            {
                task.ContinueWith(t => callback(t));
            }
            return task;
        }
    }
}
