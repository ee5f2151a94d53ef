/*
 * Exposes a COM object that forwards file and folder operations over a named pipe to a separate
 * host process, and starts that host when it is not running. The Api getter builds one pipe client
 * per instance, starts the host if needed, and registers the client in a static list that a
 * background thread pings every minute. Each public operation wraps its remote call in DoIt. DoIt
 * serialises calls per instance under the History lock and retries once on a TryItAgain error. It
 * then converts the service types into this library's types through the To* converters and sends
 * some failures on to a rate-limited error reporter. History holds the last 20 requests of the
 * instance, and error reports include it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using ZpsCOMLib.WcfService;

namespace ZpsCOMLib
{
    /// <summary>
    /// Registered for COM under a fixed GUID with no generated class interface, so COM clients
    /// reach its members only through IApiService. Each instance owns one pipe client, one request
    /// history and its own error state, while the client registry, the ping thread and the
    /// error-reporting throttles are static and shared by every instance in the process.
    /// </summary>
    [Guid("D2AA940F-56DE-4F1E-9F74-7BF87BBD42DE")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class ApiService : IApiService
    {
        /// <summary>
        /// The Win32 value for an unlimited timeout, passed to WaitForSingleObject in DoIt so the
        /// calling thread waits until the queued work signals.
        /// </summary>
        const uint INFINITE = 0xFFFFFFFF;
        /// <summary>
        /// Return codes of WaitForSingleObject; the wait in DoIt does not read its result.
        /// </summary>
        const uint WAIT_ABANDONED = 0x00000080;
        const uint WAIT_OBJECT_0 = 0x00000000;
        const uint WAIT_TIMEOUT = 0x00000102;

        /// <summary>
        /// Native wait on a kernel handle. Unlike WaitHandle.WaitOne, which performs limited
        /// message pumping on an STA thread, this call blocks without pumping, so no other COM call
        /// is dispatched on the waiting thread while DoIt's work runs.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern UInt32 WaitForSingleObject(IntPtr hHandle, UInt32 dwMilliseconds);

        /// <summary>
        /// Process-wide registry of live clients from every instance, shared with PingThread; every
        /// access takes the list's own lock.
        /// </summary>
        static List<WcfApiServiceClient> clients = new List<WcfApiServiceClient>();
        /// <summary>
        /// Created once, by whichever instance first registers a client, and never replaced,
        /// because the thread loops for the life of the process.
        /// </summary>
        static Thread pingThread = null;
        
        public string ID { get; set; }
        /// <summary>
        /// Set to Ready only by the constructor; OnError, a failed Commit and a failed Rollback
        /// move it to Error, and nothing here sets it back.
        /// </summary>
        public ServiceState State { get; set; }
        /// <summary>
        /// When true, DoIt runs the call on the caller's thread; when false, it runs the call on a
        /// thread-pool thread and blocks the caller until it finishes. Init sets it before its own
        /// call, so Init already uses the chosen mode.
        /// </summary>
        public bool UseDirectCall { get; set; }
        /// <summary>
        /// Used only as the account token in error samples; an empty or null token leaves the
        /// sample's Account null.
        /// </summary>
        public string ZAToken { get; set; }
        
        /// <summary>
        /// Request log of this instance, newest entry last and capped at 20 by AddHistory. DoIt
        /// also locks it, which makes it the per-instance call lock.
        /// </summary>
        public LinkedList<string> History { get; set; }

        /// <summary>
        /// Builds an instance with a fresh GUID string as ID and no pipe client. The connection is
        /// made lazily on first use of Api.
        /// </summary>
        public ApiService()
        {
            ID = Guid.NewGuid().ToString();
            State = ServiceState.Ready;

            // This is a process-wide thread-pool setting, applied again by every constructor call.
            ThreadPool.SetMaxThreads(128, 128);

            History = new LinkedList<string>();

            // Starts the version string that later gains the service library version in the Api
            // getter and the caller-supplied version in Init; error samples report it as Info.
            Version = string.Format("ZpsCOMLib:({0})", 
                System.Reflection.Assembly.GetCallingAssembly().GetName().Version.ToString());
        }

        /// <summary>
        /// Text of the last exception, set by OnError and by a failing Api getter; successful calls
        /// do not clear it.
        /// </summary>
        public string LastError { get; set; }
        /// <summary>
        /// Turns any exception into a failure Response with code UnknownError. The message goes in
        /// Message, and the full ToString text goes in Info. As a side effect it marks the instance
        /// as Error and records LastError.
        /// </summary>
        public Response OnError(Exception error)
        {
            State = ServiceState.Error;
            LastError = error.ToString();
            return new Response()
            {
                Error = new Error()
                {
                   Code = ErrorCode.UnknownError,
                   Message = error.Message,
                   Info = error.ToString(),
                }
            };
        }

        /// <summary>
        /// Produces a failure response through OnError without touching History or error reporting,
        /// since it does not go through DoIt.
        /// </summary>
        public Response TestError()
        {
            try
            {
                throw new Exception("TestError Message");
            }
            catch (Exception ex)
            {
                return OnError(ex);
            }
        }

        /// <summary>
        /// Appended to over time and sent as Info in every error sample from this instance.
        /// </summary>
        private string Version;
        /// <summary>
        /// The instance's pipe client; null before first use, after Close, and after any failure
        /// inside the Api getter.
        /// </summary>
        private WcfApiServiceClient api;
        /// <summary>
        /// Lazily connects on first access. It builds the binding, derives the pipe name from the
        /// service library's file version, and pings the host; if no endpoint answers, it starts
        /// the host and retries. It then registers the client for background pinging. Any exception
        /// aborts and drops the client and is rethrown, so the next access starts over.
        /// </summary>
        public WcfApiServiceClient Api
        {
            get
            {
                try
                {
                    // Every later access returns the cached client without pinging; a client that
                    // has failed since then stays cached until Close or a failure here.
                    if (api == null)
                    {
                        // All four timeouts are TimeSpan.MaxValue and the message size limit is
                        // int.MaxValue, so calls over this channel are not bounded by time or
                        // message size.
                        var binding = new NetNamedPipeBinding()
                        {
                            MaxReceivedMessageSize = int.MaxValue,
                            OpenTimeout = TimeSpan.MaxValue,
                            CloseTimeout = TimeSpan.MaxValue,
                            SendTimeout = TimeSpan.MaxValue,
                            ReceiveTimeout = TimeSpan.MaxValue,
                        };

                        // GetCallingAssembly here gives the assembly that called this getter;
                        // WcfServiceLibrary.dll and ZpsHost.exe must sit in that assembly's
                        // directory.
                        var calledAssembly = System.Reflection.Assembly.GetCallingAssembly();
                        var path = System.IO.Path.GetDirectoryName(calledAssembly.Location);
                        var version = System.Diagnostics.FileVersionInfo.
                            GetVersionInfo(System.IO.Path.Combine(path, "WcfServiceLibrary.dll")).FileVersion;

                        // The pipe name embeds the library's file version, and the host is started
                        // below with the same version as its argument.
                        var pipeName = string.Format("net.pipe://localhost/ZpsHost/CC.{0}", version);

                        // Runs each time a new client is built, so an instance that reconnects
                        // after a failure gains one more library entry in Version.
                        Version += string.Format(" WcfServiceLibrary:({0})",
                            version);

                        // The first client is only used to probe the endpoint; if the ping below
                        // fails, the retry loop replaces it.
                        api = new WcfApiServiceClient(binding, new EndpointAddress(pipeName));

                        // A machine-wide named mutex; the Global prefix spans sessions. It
                        // serialises the ping-and-start sequence, so two processes cannot both
                        // find no host and start it together.
                        var mutex = new Mutex(false, @"Global\ZpsCOMLib_Starting_ZpsHost", out bool mutexWasCreated);
                        // Taken before the inner try, so the finally below releases only a mutex
                        // that was actually acquired.
                        mutex.WaitOne();
                        try
                        {
                            try
                            {
                                // Only EndpointNotFoundException means the host is not running.
                                // Any other exception from the ping leaves the catch, releases the
                                // mutex, and is rethrown from the getter, which drops the client.
                                api.Ping();
                            }
                            catch (EndpointNotFoundException)
                            {
                                var zpsHostPath = System.IO.Path.Combine(path, "ZpsHost.exe");
                                System.Diagnostics.Process.Start(zpsHostPath, string.Format("\"{0}\"", version));
                                Thread.Sleep(200);

                                // After the 200 ms initial wait, up to three reconnect attempts
                                // are made with 500 ms between failures, about 1.2 s in all. If
                                // every attempt fails, the last EndpointNotFoundException is
                                // rethrown from the getter, which drops the client, so the next
                                // call connects again.
                                var loops = 3;
                                while (loops > 0)
                                {
                                    try
                                    {
                                        // A new client is made on each attempt, because the
                                        // earlier one faulted when its ping failed and a faulted
                                        // WCF channel cannot be reused; the failed one is aborted.
                                        api.Abort();
                                        api = new WcfApiServiceClient(binding, new EndpointAddress(pipeName));
                                        api.Ping();
                                        loops = 0;
                                    }
                                    catch (EndpointNotFoundException)
                                    {
                                        loops--;
                                        if (loops == 0)
                                        {
                                            throw;
                                        }
                                        Thread.Sleep(500);
                                    }
                                }
                            }
                        }
                        finally
                        {
                            mutex.ReleaseMutex();
                            mutex.Dispose();
                        }

                        // Registered only after a successful ping. If no registered client exists,
                        // the shared ping thread is started once for the process.
                        lock (clients)
                        {
                            clients.Add(api);
                            if (pingThread == null)
                            {
                                // The ping thread loops forever as a background thread, so it
                                // does not keep the process alive.
                                pingThread = new Thread(() => PingThread()) { IsBackground = true };
                                pingThread.Start();
                            }
                        }
                    }
                    // Reached by a fresh client that answered a ping, or by the cached client.
                    return api;
                }
                catch (Exception ex)
                {
                    // Clears the instance's client so that the next call does not reuse a faulted
                    // channel. The client is not removed from the registry, because registration
                    // only happens after all steps that can fail here.
                    LastError = ex.ToString();
                    if (api != null)
                    {
                        api.Abort();
                        api = null;
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Every minute, it pings every registered client and unregisters those whose ping throws.
        /// It copies the list under the lock and pings outside it, so slow or failed pings never
        /// block registration or Close in other threads. Unregistering does not close the client or
        /// clear any instance's api field.
        /// </summary>
        private static void PingThread()
        {
            while (true)
            {
                // The first ping happens one minute after the thread starts, not at once.
                Thread.Sleep(TimeSpan.FromMinutes(1));

                var toRemove = new List<WcfApiServiceClient>();
                List<WcfApiServiceClient> items = null;
                lock (clients)
                {
                    items = new List<WcfApiServiceClient>(clients); 
                }

                foreach (var item in items)
                {
                    try
                    {
                        item.Ping();
                    }
                    catch
                    {
                        toRemove.Add(item);
                    }
                }

                // A client that Close already removed between the copy and this point is simply
                // not found; Remove then returns false.
                lock (clients)
                {
                    foreach (var item in toRemove)
                    {
                        clients.Remove(item);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike most operations this bypasses DoIt, so there is no history entry and no error
        /// report. A failure only sets State, LastError and the discarded result of OnError.
        /// </summary>
        public void Ping()
        {
            try
            {
                Api.Ping();
            }
            catch(Exception ex)
            {
                OnError(ex);
            }
        }

        /// <summary>
        /// Unregisters and closes this instance's client. Without a client, before any use or
        /// after a Close, there is nothing to close.
        /// </summary>
        public void Close()
        {
            // After a failed Api access the field is already null, so this also returns early for
            // an instance whose connection never succeeded.
            if (api == null)
            {
                return;
            }

            lock (clients)
            {
                // Unregistered first, so the ping thread does not ping a client that is being
                // closed.
                clients.Remove(api);
            }

            // The field is cleared last; the next Api access after Close builds and registers a
            // fresh client.
            api.OnClose();
            api.Close();
            api = null;
        }
        
        /// <summary>
        /// Null in gives null out; the same holds for every To* converter below that checks its
        /// argument.
        /// </summary>
        protected SortKey ToSortKey(WcfService.SortKey a)
        {
            if (a == null)
            {
                return null;
            }

            return new SortKey()
            {
                DisplayName = a.DisplayName,
                Key = a.Key,
                DescOrNewToBegin = a.DescOrNewToBegin,
            };
        }

        /// <summary>
        /// Copies the allowed operations field by field. Nested rules go through ToCreateFile,
        /// ToRenamingRule, ToSortKey and ToImageInfo, and CreateFolder and Rename share the same
        /// RenamingRule shape.
        /// </summary>
        protected AllowedOperations ToAllowedOperations(WcfService.AllowedOperations a)
        {
            if (a == null)
            {
                return null;
            }

            return new AllowedOperations()
            {
                CreateFile = ToCreateFile(a.CreateFile),
                CreateFolder = ToRenamingRule(a.CreateFolder),
                EnumFiles = a.EnumFiles,
                EnumFolders = a.EnumFolders,
                Delete = a.Delete,
                GetImage = a.GetImage,
                Rename = ToRenamingRule(a.Rename),
                SortKeys = a.SortKeys == null ? null :
                    a.SortKeys.Select(item => ToSortKey(item)).ToArray(),
                UpdateStream = a.UpdateStream,
                SupportedFormats = a.SupportedFormats,
                UpdateImage = a.UpdateImage == null ? null : ToImageInfo(a.UpdateImage),
                AltStreams = a.AltStreams,
                UpdateMetadata = a.UpdateMetadata,
                GetMetadata = a.GetMetadata,
            };
        }

        protected CreateFile ToCreateFile(WcfService.CreateFile a)
        {
            if (a == null)
            {
                return null;
            }

            return new CreateFile()
            {
                Name = a.Name,
                InvalidChars = a.InvalidChars,
                MaxLength = a.MaxLength,
                OnlyOnce = a.OnlyOnce,
                AltStreams = a.AltStreams,
                UpdateImage = a.UpdateImage == null ? null : ToImageInfo(a.UpdateImage),
            };
        }

        protected RenamingRule ToRenamingRule(WcfService.RenamingRule a)
        {
            if (a == null)
            {
                return null;
            }

            return new RenamingRule()
            {
                Name = a.Name,
                InvalidChars = a.InvalidChars,
                MaxLength = a.MaxLength,
                OnlyOnce = a.OnlyOnce,
            };
        }

        protected ImageInfo ToImageInfo(WcfService.ImageInfo a)
        {
            if (a == null)
            {
                return null;
            }

            return new ImageInfo()
            {
                Width = a.Width,
                Height = a.Height,
                Type = (ImageType)a.Type,
            };
        }

        protected Icon ToIcon(WcfService.Icon a)
        {
            if (a == null)
            {
                return null;
            }

            return new Icon()
            {
                Id = a.Id,
                Tooltip = a.Tooltip,
            };
        }

        protected Video ToVideo(WcfService.Video a)
        {
            if (a == null)
            {
                return null;
            }

            return new Video()
            {
                Status = (VideoState)a.Status,
                Length = a.Length,
                Streams = a.Streams == null ? null :
                a.Streams.Select(stream => new VideoStream()
                {
                    Width = stream.Width,
                    Height = stream.Height,
                    Size = stream.Size,
                    Url = stream.Url,
                }).ToArray()
            };
        }

        public Item ToItem(WcfService.Item a)
        {
            if (a == null)
            {
                return null;
            }

            // Nullable service numbers become -1 and missing times become DateTime.MinValue, so a
            // COM caller sees sentinel values instead of nulls. For example, a folder with no
            // reported Size gives Size -1. The enum casts keep the numeric value, so the two enum
            // types must number their members alike.
            return new Item()
            {
                Id = a.Id,
                Index = a.Index.GetValueOrDefault(-1),
                DisplayName = a.DisplayName,
                PageUrl = a.PageUrl,
                Type = (ItemType)a.Type,
                FileType = (FileType)a.FileType,
                Version = a.Version,
                Size = a.Size.GetValueOrDefault(-1),
                MaxSize = a.MaxSize.GetValueOrDefault(-1),
                Files = a.Files.GetValueOrDefault(-1),
                Folders = a.Folders.GetValueOrDefault(-1),
                CreateTime = a.CreateTime.GetValueOrDefault(DateTime.MinValue),
                ModifyTime = a.ModifyTime.GetValueOrDefault(DateTime.MinValue),
                AllowedOperations = a.AllowedOperations == null ? null :
                    ToAllowedOperations(a.AllowedOperations),
                CustomOperations = a.CustomOperations == null ? null :
                    a.CustomOperations.Select(op => new CustomOperations()
                    {
                        DisplayName = op.DisplayName,
                        OpenUrl = op.OpenUrl == null ? null : ToOpenUrl(op.OpenUrl),
                        Name = op.Name,
                    }).ToArray(),
                ImageInfo = a.ImageInfo == null ? null : ToImageInfo(a.ImageInfo),
                Icons = a.Icons == null ? null :
                    a.Icons.Select(icon => ToIcon(icon)).ToArray(),
                Sorting = a.Sorting == null ? null : ToSortKey(a.Sorting),
                AltStreams = a.AltStreams == null ? null :
                    a.AltStreams.Select(alt => ToAltStream(alt)).ToArray(),
                EnableIndex = a.EnableIndex
            };
        }

        /// <summary>
        /// Static because it uses no instance state; it is shared by ToItem for custom operations
        /// and by every ToResponse overload.
        /// </summary>
        public static OpenUrl ToOpenUrl(WcfService.OpenUrl a)
        {
            if (a == null)
            {
                return null;
            }

            return new OpenUrl()
            {
                Url = a.Url,
                Width = a.Width,
                Height = a.Height,
                DefaultBrowser = a.DefaultBrowser,
                Text = a.Text,
            };
        }

        public AltStream ToAltStream(WcfService.AltStream a)
        {
            if (a == null)
            {
                return null;
            }

            return new AltStream()
            {
                Name = a.Name,
                Size = a.Size,
            };
        }

        /// <summary>
        /// Has no null check; each caller tests Error or Warning for null before calling it. The
        /// cast carries the numeric code across, so TryItAgain and other codes must keep matching
        /// values in both enums.
        /// </summary>
        private Error ToError(WcfService.Error a)
        {
            return new Error()
            {
                Code = (ErrorCode)a.Code,
                Message = a.Message,
                Info = a.Info,
            };
        }

        /// <summary>
        /// A non-null callback must carry a non-null Buttons array, because Select is applied to it
        /// directly.
        /// </summary>
        private UICallback ToUICallback(WcfService.UICallback a)
        {
            if (a == null)
            {
                return null;
            }

            return new UICallback()
            {
                Code = (UICallbackCode)a.Code,
                Buttons = a.Buttons.Select(button => new UICallbackButton()
                {
                    CustomOp = button.CustomOp,
                    Text = button.Text,
                }).ToArray(),
                Path = a.Path,
                Message = a.Message,
            };
        }

        /// <summary>
        /// Shared pattern of every ToResponse overload: with throwTryItAgaing true, a TryItAgain
        /// error becomes a TryItAgainException for DoIt to catch. Otherwise the envelope fields are
        /// copied and Result is converted for its type. On the second attempt DoIt passes false, so
        /// a repeated TryItAgain comes back as an ordinary error response.
        /// </summary>
        public Response ToResponse(WcfService.Response a, bool throwTryItAgaing = true)
        {
            if (throwTryItAgaing && a.Error != null && a.Error.Code == WcfService.ErrorCode.TryItAgain)
            {
                throw new TryItAgainException();
            }

            return new Response()
            {
                Timestamp = a.Timestamp,
                ChangeNumber = a.ChangeNumber,
                Error = a.Error == null ? null : ToError(a.Error),
                Warning = a.Warning == null ? null : ToError(a.Warning),
                OpenUrl = a.OpenUrl == null ? null : ToOpenUrl(a.OpenUrl),
                UICallback = ToUICallback(a.UICallback),
                Result = a.Result
            };
        }

        /// <summary>
        /// The CanDoIt result keeps its numeric value through the cast, as the enum conversions in
        /// ToItem do.
        /// </summary>
        public Response ToResponse(WcfService.ResponseOfCanDoIt3lbZ_Slvs a, bool throwTryItAgaing = true)
        {
            if (throwTryItAgaing && a.Error != null && a.Error.Code == WcfService.ErrorCode.TryItAgain)
            {
                throw new TryItAgainException();
            }

            return new Response()
            {
                Timestamp = a.Timestamp,
                ChangeNumber = a.ChangeNumber,
                Error = a.Error == null ? null : ToError(a.Error),
                Warning = a.Warning == null ? null : ToError(a.Warning),
                OpenUrl = a.OpenUrl == null ? null : ToOpenUrl(a.OpenUrl),
                UICallback = ToUICallback(a.UICallback),
                Result = (CanDoIt)a.Result
            };
        }

        /// <summary>
        /// The byte-array result is passed through as it is.
        /// </summary>
        protected Response ToResponse(WcfService.ResponseOfbase64Binary a, bool throwTryItAgaing = true)
        {
            if (throwTryItAgaing && a.Error != null && a.Error.Code == WcfService.ErrorCode.TryItAgain)
            {
                throw new TryItAgainException();
            }

            return new Response()
            {
                Timestamp = a.Timestamp,
                ChangeNumber = a.ChangeNumber,
                Error = a.Error == null ? null : ToError(a.Error),
                Warning = a.Warning == null ? null : ToError(a.Warning),
                OpenUrl = a.OpenUrl == null ? null : ToOpenUrl(a.OpenUrl),
                UICallback = ToUICallback(a.UICallback),
                Result = a.Result
            };
        }

        /// <summary>
        /// A null item result stays null instead of becoming an empty item.
        /// </summary>
        public Response ToResponse(WcfService.ResponseOfItem3lbZ_Slvs a, bool throwTryItAgaing = true)
        {
            if (throwTryItAgaing && a.Error != null && a.Error.Code == WcfService.ErrorCode.TryItAgain)
            {
                throw new TryItAgainException();
            }

            return new Response()
            {
                Timestamp = a.Timestamp,
                ChangeNumber = a.ChangeNumber,
                Error = a.Error == null ? null : ToError(a.Error),
                Warning = a.Warning == null ? null : ToError(a.Warning),
                OpenUrl = a.OpenUrl == null ? null : ToOpenUrl(a.OpenUrl),
                UICallback = ToUICallback(a.UICallback),
                Result = a.Result == null ? null : ToItem(a.Result)
            };
        }

        /// <summary>
        /// Each item in the array is converted with ToItem, and a null array stays null.
        /// </summary>
        protected Response ToResponse(WcfService.ResponseOfArrayOfItem3lbZ_Slvs a, bool throwTryItAgaing = true)
        {
            if (throwTryItAgaing && a.Error != null && a.Error.Code == WcfService.ErrorCode.TryItAgain)
            {
                throw new TryItAgainException();
            }

            return new Response()
            {
                Timestamp = a.Timestamp,
                ChangeNumber = a.ChangeNumber,
                Error = a.Error == null ? null : ToError(a.Error),
                Warning = a.Warning == null ? null : ToError(a.Warning),
                OpenUrl = a.OpenUrl == null ? null : ToOpenUrl(a.OpenUrl),
                UICallback = ToUICallback(a.UICallback),
                Result = a.Result == null ? null :
                    a.Result.Select(item => ToItem(item)).ToArray()
            };
        }

        /// <summary>
        /// Each change entry is converted with ToChange, and a null array stays null.
        /// </summary>
        protected Response ToResponse(WcfService.ResponseOfArrayOfChange3lbZ_Slvs a, bool throwTryItAgaing = true)
        {
            if (throwTryItAgaing && a.Error != null && a.Error.Code == WcfService.ErrorCode.TryItAgain)
            {
                throw new TryItAgainException();
            }

            return new Response()
            {
                Timestamp = a.Timestamp,
                ChangeNumber = a.ChangeNumber,
                Error = a.Error == null ? null : ToError(a.Error),
                Warning = a.Warning == null ? null : ToError(a.Warning),
                OpenUrl = a.OpenUrl == null ? null : ToOpenUrl(a.OpenUrl),
                UICallback = ToUICallback(a.UICallback),
                Result = a.Result == null ? null :
                    a.Result.Select(item => ToChange(item)).ToArray()
            };
        }

        /// <summary>
        /// Copies one change entry, carrying both enums across by numeric value.
        /// </summary>
        protected Change ToChange(WcfService.Change a)
        {
            return new Change()
            {
                Number = a.Number,
                ChangeTime = a.ChangeTime,
                ChangeType = (ChangeType)a.ChangeType,
                ItemType = (ItemType)a.ItemType,
                Path = a.Path,
            };
        }

        /// <summary>
        /// String results are copied as they are.
        /// </summary>
        protected Response ToResponse(WcfService.ResponseOfstring a, bool throwTryItAgaing = true)
        {
            if (throwTryItAgaing && a.Error != null && a.Error.Code == WcfService.ErrorCode.TryItAgain)
            {
                throw new TryItAgainException();
            }

            return new Response()
            {
                Timestamp = a.Timestamp,
                ChangeNumber = a.ChangeNumber,
                Error = a.Error == null ? null : ToError(a.Error),
                Warning = a.Warning == null ? null : ToError(a.Warning),
                OpenUrl = a.OpenUrl == null ? null : ToOpenUrl(a.OpenUrl),
                UICallback = ToUICallback(a.UICallback),
                Result = a.Result
            };
        }

        /// <summary>
        /// ToVideo handles a null result itself, so no null test is needed here.
        /// </summary>
        protected Response ToResponse(WcfService.ResponseOfVideo3lbZ_Slvs a, bool throwTryItAgaing = true)
        {
            if (throwTryItAgaing && a.Error != null && a.Error.Code == WcfService.ErrorCode.TryItAgain)
            {
                throw new TryItAgainException();
            }

            return new Response()
            {
                Timestamp = a.Timestamp,
                ChangeNumber = a.ChangeNumber,
                Error = a.Error == null ? null : ToError(a.Error),
                Warning = a.Warning == null ? null : ToError(a.Warning),
                OpenUrl = a.OpenUrl == null ? null : ToOpenUrl(a.OpenUrl),
                UICallback = ToUICallback(a.UICallback),
                Result = ToVideo(a.Result)
            };
        }

        /// <summary>
        /// True only when the latest history entry is a call to the given method and the response
        /// has the given error code. For example, with method GetMetadata and code NotFound, an
        /// entry "GetMetadata(path:..., name:x) =&gt; NotFound (...)" matches, while a NotFound
        /// after "Get(...)" does not. It relies on response.Error being set.
        /// </summary>
        private bool Ignore(Response response, string method, ErrorCode error)
        {
            if (History.Count > 0)
            {
                // The added parenthesis makes the prefix test match the exact method name, so a
                // longer name that merely begins with the same letters does not match.
                method += "(";
                return History.Last().StartsWith(method, StringComparison.InvariantCultureIgnoreCase) &&
                    response.Error.Code == error;
            }
            return false;
        }
     
        /// <summary>
        /// Runs every operation under the History lock, retries once on TryItAgainException, turns
        /// exceptions into failure responses, appends failures to history and reports them. It runs
        /// on the calling thread when UseDirectCall is set; otherwise it runs on a pool thread
        /// while the caller blocks. Actions that return null (the void operations) skip the failure
        /// handling.
        /// </summary>
        private Response DoIt(Func<bool, Response> action)
        {
            Func<Response> executeAction = () => 
            {
                // Serialises all calls of one instance, so history entries and their appended
                // outcomes cannot interleave between concurrent callers.
                lock (History)
                {
                    Response result;
                    var reported = false;
                    try
                    {
                        try
                        {
                            // The action itself calls AddHistory, then the remote method, then
                            // ToResponse with the flag it receives.
                            result = action(true);
                        }
                        catch(TryItAgainException)
                        {
                            // The marker entry sits between the two history entries of the retry,
                            // since the action adds its own entry again.
                            AddHistory("TryItAgainException");
                            // The second attempt repeats the remote call. With false, a repeated
                            // TryItAgain comes back as an error response instead of throwing
                            // again.
                            result = action(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception, including one from the Api getter or a converter, is
                        // reported with its stack and then turned into an UnknownError response.
                        ReportError(ex);
                        reported = true;
                        result = OnError(ex);
                    }

                    // Void operations return null from their action, so their outcome is never
                    // added to history or reported here.
                    if (result != null)
                    {
                        // Reads result.Error whenever IsOK is false, so a failed response must
                        // carry an Error.
                        if (!result.IsOK)
                        {
                            // The error is appended to the last history entry before ReportError
                            // runs, so the report's Request and History include the outcome. An
                            // exception caught above was reported already.
                            AddResponseToHistory(result.Error.Code, result.Error.Message);
                            if (!reported)
                            {
                                ReportError(result);
                            }
                        }
                    }

                    return result;
                }
            };
            
            // The direct path runs on the caller's thread; exceptions are already handled inside
            // executeAction.
            if (UseDirectCall)
            {
                return executeAction();
            }

            Response response = null;
            
            // Signalled in the worker's finally, so the caller is released even if executeAction
            // throws outside its own handlers.
            ManualResetEvent signal = new ManualResetEvent(false);
            // The closure writes response on the pool thread; the caller reads it only after the
            // signal is set.
            ThreadPool.QueueUserWorkItem((_) =>
            {
                try
                {
                    response = executeAction();
                }
                catch (Exception ex)
                {
                    // This catch turns any exception escaping executeAction into a failure
                    // response, so the caller always receives a result.
                    response = OnError(ex);
                }
                finally
                {
                    signal.Set();
                }
            });
            // Blocks with no timeout until the queued work finishes; a remote call that never
            // returns keeps the caller waiting, since the binding timeouts are also unlimited.
            WaitForSingleObject(signal.SafeWaitHandle.DangerousGetHandle(), INFINITE);
            signal.Dispose();
            return response;
        }

        /// <summary>
        /// Sends a report for a failed response only when the code is UnknownError and Info holds
        /// text. Expected outcomes such as authorisation, path, cancel and permission errors are
        /// dropped first, as is NotFound directly after a GetMetadata. Exceptions raised while
        /// building the report are swallowed.
        /// </summary>
        private void ReportError(Response response)
        {
            try
            {
                if (response.IsOK)
                {
                    return;
                }
                
                if (response.Error.Code == ErrorCode.RequireAuthorization ||
                    response.Error.Code == ErrorCode.InvalidAccount ||
                    response.Error.Code == ErrorCode.InvalidPath ||
                    response.Error.Code == ErrorCode.Cancelled ||
                    response.Error.Code == ErrorCode.NotAllowed)
                {
                    return;
                }

                // With DoIt's order, the latest entry already carries the appended outcome, yet it
                // still begins with the method name that Ignore tests.
                if (Ignore(response, "GetMetadata", ErrorCode.NotFound))
                {
                    return;
                }

                var sample = new ErrorReporting.ErrorSample()
                {
                    App = "ZpsX.CC",
                    Group = "COM",
                    DateTime = DateTime.UtcNow,
                    Account = string.IsNullOrEmpty(ZAToken) ? null :
                        new ErrorReporting.ErrorSample.SampleAccount()
                        {
                            Token = ZAToken,
                        },
                    Request = History.LastOrDefault(),
                    History = string.Join("\r\n", History.Reverse()),
                    Info = string.Format("Version: {0}", Version),
                };

                // Exceptions caught in DoIt were reported through the exception overload, so this
                // branch covers UnknownError responses whose Info text arrived from the service.
                // Every other code returns below without a report.
                if (response.Error.Code == ErrorCode.UnknownError &&
                    !string.IsNullOrEmpty(response.Error.Info))
                {
                    // The split drops empty entries, so the first line is the exception header and
                    // the second is the first stack frame, as in Exception.ToString output.
                    var lines = response.Error.Info.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    // Marks these samples apart from the COM group of locally caught exceptions.
                    sample.Group = "Wcf";
                    sample.Exception = new ErrorReporting.ErrorSample.ErrorException()
                    {
                        Report = response.Error.Info,
                    };
                    try
                    {
                        // The + 2 skips ": ". If there is no ':', the whole line becomes the
                        // message.
                        sample.Exception.Message = lines[0].IndexOf(':') < 0 ? lines[0] : lines[0].Substring(lines[0].IndexOf(':') + 2);
                    }
                    catch { }
                    try
                    {
                        // For "System.InvalidOperationException: Bad state", the type becomes
                        // "System.InvalidOperationException" and the message "Bad state". If the
                        // first line has no colon, Substring throws, so Type stays null while
                        // Message holds the whole line.
                        sample.Exception.Type = lines[0].Substring(0, lines[0].IndexOf(':'));
                    }
                    catch { }
                    try
                    {
                        // A one-line Info throws on the index, which leaves Source unset; the
                        // other fields stay as parsed.
                        sample.Exception.Source = lines[1].Trim();
                    }
                    catch { }
                }
                else
                {
                    return;
                }

                // Passes to the shared filter and throttle, which may still drop the sample.
                ReportError(sample);
            }
            catch { }
        }

        /// <summary>
        /// Builds a COM-group sample from a locally caught exception. Its Source is the first stack
        /// line that mentions ZpsCOMLib, or the TargetSite text when no line does. Failures while
        /// building or sending are swallowed, so reporting never raises a new exception in DoIt.
        /// </summary>
        private void ReportError(Exception exception)
        {
            try
            {
                var sample = new ErrorReporting.ErrorSample()
                {
                    App = "ZpsX.CC",
                    Group = "COM",
                    DateTime = DateTime.UtcNow,
                    Account = string.IsNullOrEmpty(ZAToken) ? null :
                        new ErrorReporting.ErrorSample.SampleAccount()
                        {
                            Token = ZAToken,
                        },
                    Request = History.LastOrDefault(),
                    History = string.Join("\r\n", History.Reverse()),
                    Info = string.Format("Version: {0}", Version),
                    Exception = new ErrorReporting.ErrorSample.ErrorException()
                    {
                        Message = exception.Message,
                        Report = exception.ToString(),
                        Type = exception.GetType().FullName,
                        Source = exception.TargetSite == null ? null : exception.TargetSite.ToString(),
                    }
                };

                // An exception with an empty stack trace keeps the TargetSite text as Source,
                // which may be null.
                if (!string.IsNullOrEmpty(exception.StackTrace))
                {
                    var lines = exception.StackTrace.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (var line in lines)
                    {
                        if (line.Contains("ZpsCOMLib"))
                        {
                            sample.Exception.Source = line.Trim();
                            break;
                        }
                    }
                }
                // Every FileNotFoundException gets the same fixed message in place of whatever
                // text the exception carried.
                if (exception is System.IO.FileNotFoundException)
                {
                    sample.Exception.Message = "FileNotFoundException";
                }

                ReportError(sample);
            }
            catch { }
        }

        /// <summary>
        /// One remembered sample, stored as the text from Helper.ToString together with the UTC
        /// time it was recorded.
        /// </summary>
        private class ErrorEntry
        {
            public DateTime DateTime { get; set; }
            public string Error { get; set; }
        }
        /// <summary>
        /// Samples already sent, shared by all instances and used both for duplicate checks and as
        /// a rate limit of three.
        /// </summary>
        private static List<ErrorEntry> reportedErrors = new List<ErrorEntry>();
        /// <summary>
        /// Samples that the reporting service answered with Ignored; duplicates of these are never
        /// sent again.
        /// </summary>
        private static List<ErrorEntry> ignoredErrors = new List<ErrorEntry>();

        /// <summary>
        /// Process-wide switch; a Disabled answer or any failure while sending turns it off, and
        /// nothing here turns it back on.
        /// </summary>
        private static bool errorReporting = true;

        /// <summary>
        /// Final gate for every report: it drops transport, timeout, socket and
        /// backend-authentication errors, duplicates and overflow, then sends the sample
        /// asynchronously on a pool thread. The sample is recorded as reported before sending, so a
        /// failed send still counts toward the limit.
        /// </summary>
        private void ReportError(ErrorReporting.ErrorSample sample)
        {
            if (!errorReporting)
            {
                return;
            }

            // Samples without an exception type skip these filters.
            if (sample.Exception != null && sample.Exception.Type != null)
            {
                if (sample.Exception.Type == "System.ServiceModel.CommunicationException" ||
                    sample.Exception.Type == "System.ServiceModel.CommunicationObjectFaultedException")
                {
                    return;
                }

                if (sample.Exception.Type == "System.ServiceModel.EndpointNotFoundException")
                {
                    return;
                }

                if (sample.Exception.Type == "System.TimeoutException" ||
                    (sample.Exception.Message != null && sample.Exception.Message.Contains("System.TimeoutException")))
                {
                    return;
                }

                if (sample.Exception.Message != null && 
                    sample.Exception.Message.Contains("System.Net.Sockets.SocketException"))
                {
                    return;
                }

                if (sample.Exception.Message != null &&
                    sample.Exception.Message.Contains("Authentication with backend failed."))
                {
                    return;
                }
            }
            
            lock (ignoredErrors)
            {
                // Once ten samples have been ignored, no further report of any kind is sent from
                // this process.
                if (ignoredErrors.Count >= 10)
                {
                    return;
                }

                // Matching uses the text from Helper.ToString, so a sample counts as a duplicate
                // only when that text is equal.
                if (ignoredErrors.Any(a => a.Error == Helper.ToString(sample)))
                {
                    return;
                }
            }

            lock (reportedErrors)
            {
                // A sample already in the list is dropped, and stays dropped until pruning removes
                // its entry.
                if (reportedErrors.Any(a => a.Error == Helper.ToString(sample)))
                {
                    return;
                }

                // Pruning runs only when the list is full. With entries at 10:00, 10:02 and 10:06
                // and a new sample at 10:06, the 10:00 entry is at or before the cutoff of 10:01
                // and is removed, leaving room for the new one.
                if (reportedErrors.Count >= 3)
                {
                    reportedErrors.RemoveAll(a => a.DateTime <= DateTime.UtcNow.AddMinutes(-5));
                }
                // At most three reports go out in any window in which none of the three has
                // reached five minutes of age.
                if (reportedErrors.Count >= 3)
                {
                    return;
                }

                reportedErrors.Add(new ErrorEntry()
                {
                    DateTime = DateTime.UtcNow,
                    Error = Helper.ToString(sample),
                });
            }

            // The environment variable, when set, overrides the default endpoint.
            var url = Environment.GetEnvironmentVariable("ZPS_ERROR_REPORTING_URL") ?? "https://cloud-api.example/Reporting/v1/Services/ErrorReporting.svc";
            // Sending on a pool thread keeps the network call out of DoIt's History lock and the
            // caller's wait.
            ThreadPool.QueueUserWorkItem((_) =>
            {
                try
                {
                    var api = new ErrorReporting.ErrorReportingClient(Helper.GetBinding(url), new EndpointAddress(url));
                    var response = api.ReportError(sample);
                    // Disabled turns reporting off for the whole process through the shared
                    // switch.
                    if (response.Code == ErrorReporting.ReportErrorResponse.ResponseCode.Disabled)
                    {
                        errorReporting = false;
                    }
                    else if (response.Code == ErrorReporting.ReportErrorResponse.ResponseCode.Ignored)
                    {
                        // Checked again under the lock, because several sends may answer Ignored
                        // for the same sample text.
                        lock (ignoredErrors)
                        {
                            if (!ignoredErrors.Any(a => a.Error == Helper.ToString(sample)))
                            {
                                ignoredErrors.Add(new ErrorEntry()
                                {
                                    DateTime = DateTime.UtcNow,
                                    Error = Helper.ToString(sample),
                                });
                            }
                        }
                    }
                }
                catch
                {
                    // Any failure in creating the client or sending also turns reporting off for
                    // the rest of the process.
                    errorReporting = false;
                }
            });
        }

        /// <summary>
        /// Adds an entry formatted with string.Format. Past 20 entries the oldest is dropped, so
        /// History keeps the latest 20.
        /// </summary>
        private void AddHistory(string format, params object[] args)
        {
            History.AddLast(string.Format(format, args));
            if (History.Count > 20)
            {
                History.RemoveFirst();
            }
        }

        /// <summary>
        /// Appends " =&gt; code (message)" to the newest entry; with an empty history there is
        /// nothing to append to.
        /// </summary>
        private void AddResponseToHistory(ErrorCode code, string message)
        {
            if (History.Count > 0)
            {
                var node = History.Last;
                // For example, "Get(a/b)" becomes "Get(a/b) => NotFound (Not found)". The exact
                // path text comes from Helper.FormatPath.
                node.Value = node.Value + " => " + string.Format("{0} ({1})", code, message);
            }
        }

        /// <summary>
        /// Adds no history entry, so a failure here is logged against the previous request's entry;
        /// the same holds for the other operations without AddHistory.
        /// </summary>
        public void RefreshAuthorization()
        {
            DoIt((throwTryItAgaing) =>
            {
                Api.RefreshAuthorization();
                return null;
            });
        }

        /// <summary>
        /// Not logged in History; the filter enum is cast by numeric value to the service type.
        /// </summary>
        public Response GetChanges(string[] path, long time, ItemType filter)
        {
            return DoIt((throwTryItAgaing) =>
            {
                return ToResponse(Api.GetChanges(path, time, (WcfService.ItemType)filter), throwTryItAgaing);
            });
        }

        /// <summary>
        /// Returns nothing to the caller; failures show only in State and LastError and in error
        /// reports.
        /// </summary>
        public void SetChanges(ChangesState state)
        {
            DoIt((throwTryItAgaing) =>
            {
                Api.SetChanges((WcfService.ChangesState)state);
                return null;
            });
        }

        /// <summary>
        /// Records the access token for error samples and the chosen call mode, and adds the
        /// caller's version to Version, all before the first remote call. Each Init call appends
        /// one more version segment.
        /// </summary>
        public Response Init(string culture, string accessToken, string deviceId, string logId, bool useDirectCall, string version)
        {
            UseDirectCall = useDirectCall;
            ZAToken = accessToken;

            Version += string.Format(" Zps:({0})", version);
            return DoIt((throwTryItAgaing) =>
            {
                // The token is logged as *** when it has a value; null or empty is logged as it
                // is.
                AddHistory("Init(culture:{0}, accessToken:{1}, deviceId:{2}, logId:{3}, useDirectCall:{4}, version:{5}",
                    culture, string.IsNullOrEmpty(accessToken) ? accessToken : "***", deviceId, logId, useDirectCall, version);

                // This is usually the first Api access, so it triggers the connection and, if
                // needed, the host start.
                return ToResponse(Api.Init(culture, accessToken, deviceId, logId), throwTryItAgaing);
            });
        }

        /// <summary>
        /// The public operations below follow one pattern inside DoIt: log the request with the
        /// path formatted by Helper.FormatPath, call the host, and convert through the matching
        /// ToResponse overload.
        /// </summary>
        public Response Get(string[] path)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("Get({0})", Helper.FormatPath(path));
                return ToResponse(Api.Get(path), throwTryItAgaing);
            });
        }

        public Response Enum(string[] path, ItemType filter)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("Enum(path:{0}, filter:{1})", Helper.FormatPath(path), filter);
                return ToResponse(Api.Enum(path, (WcfService.ItemType)filter), throwTryItAgaing);
            });
        }

        public Response Find(string[] path, string name, ItemType filter)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("Find(path:{0}, name:{1}, filter:{2})", Helper.FormatPath(path), name, filter);
                return ToResponse(Api.Find(path, name, (WcfService.ItemType)filter), throwTryItAgaing);
            });
        }

        public Response CreateFolder(string[] path, string name)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("CreateFolder(path:{0}, name:{1})", Helper.FormatPath(path), name);
                return ToResponse(Api.CreateFolder(path, name), throwTryItAgaing);
            });
        }

        public Response CreateFile(string[] path, string name, byte[] bytes)
        {
            return DoIt((throwTryItAgaing) =>
            {
                // Only the byte count is logged, not the content; a null array throws here and
                // becomes an UnknownError response in DoIt.
                AddHistory("CreateFile(path:{0}, name:{1}, bytes:{2})", Helper.FormatPath(path), name, bytes.Length);
                return ToResponse(Api.CreateFile(path, name, bytes), throwTryItAgaing);
            });
        }

        public Response File_CreateFile(string[] path, string name, string filePath)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("File_CreateFile(path:{0}, name:{1}, filePath:{2})", Helper.FormatPath(path), name, filePath);
                return ToResponse(Api.File_CreateFile(path, name, filePath), throwTryItAgaing);
            });
        }

        public Response Delete(string[] path)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("Delete({0})", Helper.FormatPath(path));
                return ToResponse(Api.Delete(path), throwTryItAgaing);
            });
        }

        public Response SortByKey(string[] path, string key, bool descOrNewToBegin)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("SortByKey(path:{0}, key:{1}, descOrNewToBegin:{2})", 
                    Helper.FormatPath(path), key, descOrNewToBegin);
                return ToResponse(Api.SortByKey(path, key, descOrNewToBegin), throwTryItAgaing);
            });
        }

        public Response SortCustom(string[] path, string[] id)
        {
            return DoIt((throwTryItAgaing) =>
            {
                // The id array goes to string.Format as a single argument, so the log shows the
                // array's ToString text and not the ids.
                AddHistory("SortCustom(path:{0}, id:{1})", Helper.FormatPath(path), id);
                return ToResponse(Api.SortCustom(path, id), throwTryItAgaing);
            });
        }

        public Response Rename(string[] path, string name)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("Rename(path:{0}, name:{1})", Helper.FormatPath(path), name);
                return ToResponse(Api.Rename(path, name), throwTryItAgaing);
            });
        }

        public Response UpdateMetadata(string[] path, string name, string jsonValue)
        {
            return DoIt((throwTryItAgaing) =>
            {
                // The JSON value itself is not logged.
                AddHistory("UpdateMetadata(path:{0}, name:{1})", Helper.FormatPath(path), name);
                return ToResponse(Api.UpdateMetadata(path, name, jsonValue), throwTryItAgaing);
            });
        }

        public Response UpdateFileStream(string[] path, byte[] bytes, string name)
        {
            return DoIt((throwTryItAgaing) =>
            {
                // As in CreateFile, only the length of the data is logged.
                AddHistory("UpdateFileStream(path:{0}, bytes:{1}, name:{2})", Helper.FormatPath(path), bytes.Length, name);
                return ToResponse(Api.UpdateFileStream(path, bytes, name), throwTryItAgaing);
            });
        }

        public Response File_UpdateFileStream(string[] path, string filePath, string name)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("File_UpdateFileStream(path:{0}, filePath:{1}, name:{2})", Helper.FormatPath(path), filePath, name);
                return ToResponse(Api.File_UpdateFileStream(path, filePath, name), throwTryItAgaing);
            });
        }

        public Response GetFileStream(string[] path, string name)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("GetFileStream(path:{0}, name:{1})", Helper.FormatPath(path), name);
                return ToResponse(Api.GetFileStream(path, name), throwTryItAgaing);
            });
        }

        public Response Pipe_GetFileStream(string[] path, string name)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("Pipe_GetFileStream(path:{0}, name:{1})", Helper.FormatPath(path), name);
                return ToResponse(Api.Pipe_GetFileStream(path, name), throwTryItAgaing);
            });
        }

        public Response Pipe_GetImage(string[] path, int maxWidth, int maxHeight)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("Pipe_GetImage(path:{0}, maxWidth:{1}, maxHeight:{2})", Helper.FormatPath(path), maxWidth, maxHeight);
                return ToResponse(Api.Pipe_GetImage(path, maxWidth, maxHeight), throwTryItAgaing);
            });
        }

        public Response Pipe_UpdateFileStream(string[] path, string pipeName, string streamName)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("Pipe_UpdateFileStream(path:{0}, pipeName:{1}, streamName:{2})",
                    Helper.FormatPath(path), pipeName, streamName);
                return ToResponse(Api.Pipe_UpdateFileStream(path, pipeName, streamName), throwTryItAgaing);
            });
        }

        public Response Pipe_UpdateImage(string[] path, string pipeName)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("Pipe_UpdateImage(path:{0}, pipeName:{1})", Helper.FormatPath(path), pipeName);
                return ToResponse(Api.Pipe_UpdateImage(path, pipeName), throwTryItAgaing);
            });
        }

        public Response Pipe_CreateFile(string[] path, string name, string pipeName)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("Pipe_CreateFile(path:{0}, name:{1}, pipeName:{2})", Helper.FormatPath(path), name, pipeName);
                return ToResponse(Api.Pipe_CreateFile(path, name, pipeName), throwTryItAgaing);
            });
        }

        public Response GetImage(string[] path, int maxWidth, int maxHeight)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("GetImage(path:{0}, maxWidth:{1}, maxHeight:{2})", Helper.FormatPath(path), maxWidth, maxHeight);
                return ToResponse(Api.GetImage(path, maxWidth, maxHeight), throwTryItAgaing);
            });
        }

        public Response CallCustomOp(string[] path, string name)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("CallCustomOp(path:{0}, name:{1})", Helper.FormatPath(path), name);
                return ToResponse(Api.CallCustomOp(path, name), throwTryItAgaing);
            });
        }

        /// <summary>
        /// Void operations return null from the action, so their failures appear only as exceptions
        /// turned into responses inside DoIt.
        /// </summary>
        public void RemoveFromCache(string[] path)
        {
            DoIt((throwTryItAgaing) =>
            {
                Api.RemoveFromCache(path);
                return null;
            });
        }

        public void OpenConsole()
        {
            DoIt((throwTryItAgaing) =>
            {
                Api.OpenConsole();
                return null;
            });
        }

        /// <summary>
        /// CanMove and CanCopy add no history entry; their CanDoIt result comes from the matching
        /// ToResponse overload.
        /// </summary>
        public Response CanMove(string[] src, string[] dst, bool localOnly)
        {
            return DoIt((throwTryItAgaing) =>
            {
                return ToResponse(Api.CanMove(src, dst, localOnly), throwTryItAgaing);
            });
        }

        public Response CanCopy(string[] src, string[] dst, bool localOnly)
        {
            return DoIt((throwTryItAgaing) =>
            {
                return ToResponse(Api.CanCopy(src, dst, localOnly), throwTryItAgaing);
            });
        }

        public Response Move(string[] src, string[] dst)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("Move(src:{0}, dst:{1})", Helper.FormatPath(src), Helper.FormatPath(dst));
                return ToResponse(Api.Move(src, dst), throwTryItAgaing);
            });
        }

        public Response Copy(string[] src, string[] dst)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("Copy(src:{0}, dst:{1})", Helper.FormatPath(src), Helper.FormatPath(dst));
                return ToResponse(Api.Copy(src, dst), throwTryItAgaing);
            });
        }

        /// <summary>
        /// Not logged in History; the host's response is converted like any other string result.
        /// </summary>
        public Response Timeout(int timeout)
        {
            return DoIt((throwTryItAgaing) =>
            {
                return ToResponse(Api.Timeout(timeout), throwTryItAgaing);
            });
        }

        public Response GetIconStream(string id)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("GetIconStream(id:{0})", id);
                return ToResponse(Api.GetIconStream(id), throwTryItAgaing);
            });
        }

        public Response BeginTrans(string[] path, TransType type)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("BeginTrans(path:{0}, type:{1})", Helper.FormatPath(path), type);
                return ToResponse(Api.BeginTrans(path, (WcfService.TransType)type), throwTryItAgaing);
            });
        }

        public Response Rollback(string[] path)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("Rollback({0})", Helper.FormatPath(path));
                var response = ToResponse(Api.Rollback(path), throwTryItAgaing);
                // A failed rollback or commit also marks the whole instance as Error, beyond the
                // failure response itself.
                if (!response.IsOK)
                {
                    State = ServiceState.Error;
                }
                return response;
            });
        }

        /// <summary>
        /// Follows the same State rule as Rollback.
        /// </summary>
        public Response Commit(string[] path)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("Commit({0})", Helper.FormatPath(path));
                var response = ToResponse(Api.Commit(path), throwTryItAgaing);
                if (!response.IsOK)
                {
                    State = ServiceState.Error;
                }
                return response;
            });
        }

        public Response DeleteAllStreams(string[] path)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("DeleteAllStreams({0})", Helper.FormatPath(path));
                return ToResponse(Api.DeleteAllStreams(path), throwTryItAgaing);
            });
        }

        public Response DeleteAltStream(string[] path, string name)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("DeleteAltStream(path:{0}, name:{1})", Helper.FormatPath(path), name);
                return ToResponse(Api.DeleteAltStream(path, name), throwTryItAgaing);
            });
        }

        public Response UpdateImage(string[] path, RotateFlipType rotateFlip, bool isAdobeRgb)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("UpdateImage(path:{0}, rotateFlip:{1}, isAdobeRgb:{2})", Helper.FormatPath(path), rotateFlip, isAdobeRgb);
                return ToResponse(Api.UpdateImage(path, (WcfService.RotateFlipType)rotateFlip, isAdobeRgb), throwTryItAgaing);
            });
        }

        public Response GetMetadata(string[] path, string name)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("GetMetadata(path:{0}, name:{1})", Helper.FormatPath(path), name);
                return ToResponse(Api.GetMetadata(path, name), throwTryItAgaing);
            });
        }

        public Response GetVideo(string[] path)
        {
            return DoIt((throwTryItAgaing) =>
            {
                AddHistory("GetVideo({0})", Helper.FormatPath(path));
                return ToResponse(Api.GetVideo(path), throwTryItAgaing);
            });
        }

        /// <summary>
        /// Not logged in History; the value is passed straight to the host.
        /// </summary>
        public void SetOfflineMode(bool value)
        {
            DoIt((throwTryItAgaing) =>
            {
                Api.SetOfflineMode(value);
                return null;
            });
        }

        /// <summary>
        /// Runs inside DoIt, so with UseDirectCall false the caller blocks for the whole duration
        /// of the remote call.
        /// </summary>
        public void Sleep(int ms)
        {
            DoIt((throwTryItAgaing) =>
            {
                Api.Sleep(ms);
                return null;
            });
        }

        /// <summary>
        /// Bypasses DoIt: no lock, history, error conversion or reporting, so any exception from
        /// the connection or the call reaches the COM caller directly.
        /// </summary>
        public bool IsBeta()
        {
            return Api.IsBeta();
        }
    }
}
