// Stand-in for the service of WcfServiceLibrary.dll, the storage back end that ZpsHost.exe runs.
// It keeps an in-memory tree of folders and files that lives as long as the host. A path is the
// array of display names from the root (the root is the empty array). No image or video is
// decoded or rendered: images and videos keep to their stored bytes and recorded settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZpsCOMLib.WcfService;

namespace WcfServiceLibrary
{
    public class WcfApiService : IWcfApiService
    {
        class Node
        {
            public string Id = Guid.NewGuid().ToString("N");
            public string Name;
            public bool IsFolder;
            public int Version;
            public DateTime CreateTime = DateTime.UtcNow, ModifyTime = DateTime.UtcNow;
            public List<Node> Children = new List<Node>();
            public Dictionary<string, byte[]> Streams = new Dictionary<string, byte[]>();
            public Dictionary<string, string> Metadata = new Dictionary<string, string>();
            public SortKey Sorting = new SortKey() { Key = "Name", DisplayName = "Name" };
            public List<string> CustomOrder = new List<string>();
            public RotateFlipType RotateFlip;
            public bool IsAdobeRgb;

            public Node Clone(bool newIds)
            {
                var copy = (Node)MemberwiseClone();
                copy.Id = newIds ? Guid.NewGuid().ToString("N") : Id;
                copy.Children = Children.Select(child => child.Clone(newIds)).ToList();
                copy.Streams = new Dictionary<string, byte[]>(Streams);
                copy.Metadata = new Dictionary<string, string>(Metadata);
                copy.CustomOrder = new List<string>(CustomOrder);
                return copy;
            }

            public FileType FileType
            {
                get
                {
                    var extension = Path.GetExtension(Name).ToLowerInvariant();
                    return IsFolder ? FileType.Unknown :
                        extension == ".jpg" || extension == ".jpeg" || extension == ".png" ? FileType.Image :
                        extension == ".mp4" || extension == ".mov" ? FileType.Video : FileType.Unknown;
                }
            }
        }

        class Failure : Exception
        {
            public readonly ErrorCode Code;

            public Failure(ErrorCode code, string message) : base(message)
            {
                Code = code;
            }
        }

        static readonly string[] sortKeys = { "Name", "Size", "Date" };
        static readonly byte[] blankIcon = new byte[16 * 16 * 4];

        readonly object sync = new object();
        Node root = new Node() { Name = "", IsFolder = true };
        readonly List<Change> changes = new List<Change>();
        readonly Dictionary<string, Node> transactions = new Dictionary<string, Node>();
        long changeNumber;
        bool changesEnabled, offline, renewing;

        static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// Runs one call under the lock and wraps its result or its failure. While the session is
        /// being renewed the call answers TryItAgain once, and offline a write answers NotAllowed.
        /// </summary>
        R Call<R, T>(bool write, Func<T> body) where R : Response<T>, new()
        {
            lock (sync)
            {
                var response = new R();
                try
                {
                    if (renewing)
                    {
                        renewing = false;
                        throw new Failure(ErrorCode.TryItAgain, "The session is being renewed.");
                    }
                    if (write && offline)
                    {
                        throw new Failure(ErrorCode.NotAllowed, "Changes are not allowed in offline mode.");
                    }
                    response.Result = body();
                }
                catch (Failure ex)
                {
                    response.Error = new Error() { Code = ex.Code, Message = ex.Message };
                }
                catch (Exception ex)
                {
                    response.Error = new Error() { Code = ErrorCode.UnknownError, Message = ex.Message, Info = ex.ToString() };
                }
                response.Timestamp = Now;
                response.ChangeNumber = changeNumber;
                return response;
            }
        }

        Node Find(string[] path)
        {
            var node = root;
            foreach (var name in path)
            {
                node = node.IsFolder ? node.Children.FirstOrDefault(child => Same(child.Name, name)) : null;
                if (node == null)
                {
                    return null;
                }
            }
            return node;
        }

        static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        Node Existing(string[] path) => Find(path) ?? throw new Failure(ErrorCode.NotFound, "Not found: /" + string.Join("/", path));

        Node Folder(string[] path)
        {
            var node = Find(path);
            return node != null && node.IsFolder ? node : throw new Failure(ErrorCode.InvalidPath, "Not a folder: /" + string.Join("/", path));
        }

        Node File(string[] path)
        {
            var node = Existing(path);
            return node.IsFolder ? throw new Failure(ErrorCode.NotAllowed, "Not a file: /" + string.Join("/", path)) : node;
        }

        Node FileOfType(string[] path, FileType type = FileType.Image)
        {
            var node = File(path);
            return node.FileType == type ? node : throw new Failure(ErrorCode.NotAllowed, string.Format("Not of type {0}: {1}", type, node.Name));
        }

        static string[] Parent(string[] path) => path.Take(path.Length - 1).ToArray();

        void CheckName(Node folder, string name)
        {
            if (string.IsNullOrEmpty(name) || name.Contains('/') || name.Length > 255)
            {
                throw new Failure(ErrorCode.NotAllowed, "Invalid name: " + name);
            }
            if (folder.Children.Any(child => Same(child.Name, name)))
            {
                throw new Failure(ErrorCode.NotAllowed, "Already exists: " + name);
            }
        }

        IEnumerable<Node> Sorted(Node folder)
        {
            var byName = folder.Children.OrderBy(child => child.Name, StringComparer.OrdinalIgnoreCase);
            if (folder.Sorting.Key == "Custom")
            {
                return byName.OrderBy(child => folder.CustomOrder.IndexOf(child.Id) is var index && index < 0 ? int.MaxValue : index);
            }
            Func<Node, IComparable> key = child => folder.Sorting.Key == "Size" ? Size(child) :
                folder.Sorting.Key == "Date" ? (IComparable)child.ModifyTime : child.Name.ToLowerInvariant();
            return folder.Sorting.DescOrNewToBegin ? byName.OrderByDescending(key) : byName.OrderBy(key);
        }

        static long Size(Node node) => node.IsFolder ? node.Children.Sum(child => Size(child)) : node.Streams[""].Length;

        Item ToItem(string[] path, Node node)
        {
            var parent = path.Length == 0 ? null : Find(Parent(path));
            var rule = new RenamingRule() { Name = "Name", InvalidChars = "/", MaxLength = 255 };
            var image = node.FileType == FileType.Image ?
                new ImageInfo() { Type = Path.GetExtension(node.Name).ToLowerInvariant() == ".png" ? ImageType.Png : ImageType.Jpeg } : null;
            return new Item()
            {
                Id = node.Id,
                Index = parent == null ? null : Sorted(parent).ToList().IndexOf(node),
                DisplayName = node.Name,
                Type = node.IsFolder ? ItemType.Folder : ItemType.File,
                FileType = node.FileType,
                Version = node.IsFolder ? null : node.Version.ToString(),
                Size = Size(node),
                Files = node.IsFolder ? node.Children.Count(child => !child.IsFolder) : null,
                Folders = node.IsFolder ? node.Children.Count(child => child.IsFolder) : null,
                CreateTime = node.CreateTime,
                ModifyTime = node.ModifyTime,
                AllowedOperations = new AllowedOperations()
                {
                    CreateFile = node.IsFolder ? new CreateFile() { Name = "Name", InvalidChars = "/", MaxLength = 255, AltStreams = true } : null,
                    CreateFolder = node.IsFolder ? rule : null,
                    EnumFiles = node.IsFolder,
                    EnumFolders = node.IsFolder,
                    Delete = parent != null,
                    Rename = parent != null ? rule : null,
                    SortKeys = node.IsFolder ? sortKeys.Select(key => new SortKey() { Key = key, DisplayName = key }).ToArray() : null,
                    GetImage = image != null,
                    UpdateImage = image,
                    UpdateStream = !node.IsFolder,
                    AltStreams = !node.IsFolder,
                    UpdateMetadata = true,
                    GetMetadata = true,
                },
                CustomOperations = new[] { new CustomOperations() { Name = "Properties", DisplayName = "Properties" } },
                ImageInfo = image,
                Icons = new[] { new Icon() { Id = node.IsFolder ? "folder" : node.FileType.ToString().ToLowerInvariant(), Tooltip = node.Name } },
                Sorting = node.IsFolder ? node.Sorting : null,
                AltStreams = node.Streams.Where(stream => stream.Key != "")
                    .Select(stream => new AltStream() { Name = stream.Key, Size = stream.Value.Length }).ToArray(),
                EnableIndex = node.IsFolder,
            };
        }

        void Log(ChangeType type, Node node, string[] path)
        {
            changeNumber++;
            if (changesEnabled)
            {
                changes.Add(new Change()
                {
                    Number = changeNumber,
                    ChangeTime = Now,
                    ChangeType = type,
                    ItemType = node.IsFolder ? ItemType.Folder : ItemType.File,
                    Path = path,
                });
            }
        }

        Item Add(string[] path, string name, Node node)
        {
            var folder = Folder(path);
            CheckName(folder, name);
            node.Name = name;
            folder.Children.Add(node);
            folder.ModifyTime = DateTime.UtcNow;
            var itemPath = path.Append(name).ToArray();
            Log(ChangeType.Created, node, itemPath);
            return ToItem(itemPath, node);
        }

        Item AddFile(string[] path, string name, byte[] bytes)
        {
            var node = new Node();
            node.Streams[""] = bytes;
            return Add(path, name, node);
        }

        object WriteStream(string[] path, string name, byte[] bytes, FileType? type = null)
        {
            var node = type.HasValue ? FileOfType(path, type.Value) : File(path);
            node.Streams[name ?? ""] = bytes;
            node.Version++;
            node.ModifyTime = DateTime.UtcNow;
            Log(ChangeType.Updated, node, path);
            return null;
        }

        byte[] ReadStream(string[] path, string name) =>
            File(path).Streams.GetValueOrDefault(name ?? "") ?? throw new Failure(ErrorCode.NotFound, "No stream: " + name);

        /// <summary>
        /// Reads all bytes from the pipe that the caller serves.
        /// </summary>
        static byte[] ReadPipe(string pipeName)
        {
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.In))
            using (var bytes = new MemoryStream())
            {
                pipe.Connect(5000);
                pipe.CopyTo(bytes);
                return bytes.ToArray();
            }
        }

        /// <summary>
        /// Serves the bytes once on a new pipe and returns its name.
        /// </summary>
        static string ServePipe(byte[] bytes)
        {
            var name = "ZpsHost." + Guid.NewGuid().ToString("N");
            var pipe = new NamedPipeServerStream(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            Task.Run(async () =>
            {
                using (pipe)
                {
                    await pipe.WaitForConnectionAsync();
                    await pipe.WriteAsync(bytes);
                }
            });
            return name;
        }

        CanDoIt Can(string[] src, string[] dst)
        {
            var node = Find(src);
            var folder = Find(dst);
            return node != null && src.Length > 0 && folder != null && folder.IsFolder &&
                !(dst.Length >= src.Length && dst.Take(src.Length).SequenceEqual(src, StringComparer.OrdinalIgnoreCase)) &&
                !folder.Children.Any(child => Same(child.Name, node.Name)) ? CanDoIt.Yes : CanDoIt.No;
        }

        Node Transfer(string[] src, string[] dst)
        {
            if (Can(src, dst) == CanDoIt.No)
            {
                throw new Failure(Find(src) == null ? ErrorCode.NotFound : ErrorCode.NotAllowed,
                    string.Format("Cannot move or copy /{0} to /{1}", string.Join("/", src), string.Join("/", dst)));
            }
            return Find(src);
        }

        public void Ping() { }

        public void OnClose() { }

        public void RefreshAuthorization()
        {
            lock (sync)
            {
                renewing = true;
            }
        }

        public void SetChanges(ChangesState state)
        {
            lock (sync)
            {
                changesEnabled = state == ChangesState.Enabled;
            }
        }

        /// <summary>
        /// Nothing is cached: the tree is the store.
        /// </summary>
        public void RemoveFromCache(string[] path) { }

        /// <summary>
        /// The host has no console window to open.
        /// </summary>
        public void OpenConsole() { }

        public void SetOfflineMode(bool value)
        {
            lock (sync)
            {
                offline = value;
            }
        }

        public void Sleep(int ms) => Thread.Sleep(ms);

        public bool IsBeta() => false;

        public Response Init(string culture, string accessToken, string deviceId, string logId) =>
            Call<Response, object>(false, () => string.IsNullOrEmpty(accessToken) ?
                throw new Failure(ErrorCode.RequireAuthorization, "An access token is required.") : (object)null);

        public Response Delete(string[] path) => Call<Response, object>(true, () =>
        {
            var node = Existing(path);
            if (path.Length == 0)
            {
                throw new Failure(ErrorCode.NotAllowed, "The root cannot be deleted.");
            }
            Find(Parent(path)).Children.Remove(node);
            Log(ChangeType.Deleted, node, path);
            return null;
        });

        public Response SortByKey(string[] path, string key, bool descOrNewToBegin) => Call<Response, object>(true, () =>
        {
            var folder = Folder(path);
            folder.Sorting = new SortKey()
            {
                Key = sortKeys.FirstOrDefault(k => Same(k, key)) ?? throw new Failure(ErrorCode.NotAllowed, "Unknown sort key: " + key),
                DisplayName = key,
                DescOrNewToBegin = descOrNewToBegin,
            };
            return null;
        });

        public Response SortCustom(string[] path, string[] id) => Call<Response, object>(true, () =>
        {
            var folder = Folder(path);
            if (id.Any(i => !folder.Children.Any(child => child.Id == i)))
            {
                throw new Failure(ErrorCode.NotFound, "Unknown id in the custom order.");
            }
            folder.Sorting = new SortKey() { Key = "Custom", DisplayName = "Custom" };
            folder.CustomOrder = id.ToList();
            return null;
        });

        public Response UpdateMetadata(string[] path, string name, string jsonValue) => Call<Response, object>(true, () =>
        {
            Existing(path).Metadata[name] = jsonValue;
            return null;
        });

        public Response UpdateFileStream(string[] path, byte[] bytes, string name) =>
            Call<Response, object>(true, () => WriteStream(path, name, bytes));

        public Response File_UpdateFileStream(string[] path, string filePath, string name) =>
            Call<Response, object>(true, () => WriteStream(path, name, System.IO.File.ReadAllBytes(filePath)));

        public Response Pipe_UpdateFileStream(string[] path, string pipeName, string streamName)
        {
            var bytes = ReadPipe(pipeName);
            return Call<Response, object>(true, () => WriteStream(path, streamName, bytes));
        }

        public Response Pipe_UpdateImage(string[] path, string pipeName)
        {
            var bytes = ReadPipe(pipeName);
            return Call<Response, object>(true, () => WriteStream(path, "", bytes, FileType.Image));
        }

        public Response UpdateImage(string[] path, RotateFlipType rotateFlip, bool isAdobeRgb) => Call<Response, object>(true, () =>
        {
            var node = FileOfType(path);
            node.RotateFlip = rotateFlip;
            node.IsAdobeRgb = isAdobeRgb;
            return WriteStream(path, "", node.Streams[""]);
        });

        /// <summary>
        /// Every item offers the custom operation Properties, which answers a message with its size.
        /// </summary>
        public Response CallCustomOp(string[] path, string name)
        {
            UICallback message = null;
            var response = Call<Response, object>(false, () =>
            {
                var node = Existing(path);
                if (name != "Properties")
                {
                    throw new Failure(ErrorCode.NotFound, "Unknown custom operation: " + name);
                }
                message = new UICallback()
                {
                    Code = UICallbackCode.Message,
                    Path = path,
                    Message = string.Format("{0}: {1} bytes", node.Name, Size(node)),
                    Buttons = new[] { new UICallbackButton() { Text = "OK" } },
                };
                return null;
            });
            response.UICallback = message;
            return response;
        }

        public Response Timeout(int timeout)
        {
            Thread.Sleep(timeout);
            return Call<Response, object>(false, () => throw new TimeoutException(string.Format("The operation timed out after {0} ms.", timeout)));
        }

        public Response BeginTrans(string[] path, TransType type) => Call<Response, object>(true, () =>
        {
            transactions[string.Join("/", path)] = Folder(path).Clone(false);
            return null;
        });

        public Response Rollback(string[] path) => Call<Response, object>(true, () =>
        {
            var key = string.Join("/", path);
            var copy = transactions.GetValueOrDefault(key) ?? throw new Failure(ErrorCode.NotFound, "No transaction on /" + key);
            transactions.Remove(key);
            if (path.Length == 0)
            {
                root = copy;
            }
            else
            {
                var siblings = Find(Parent(path)).Children;
                siblings[siblings.IndexOf(Folder(path))] = copy;
            }
            return null;
        });

        public Response Commit(string[] path) => Call<Response, object>(true, () =>
            transactions.Remove(string.Join("/", path)) ? null : throw new Failure(ErrorCode.NotFound, "No transaction on /" + string.Join("/", path)));

        public Response DeleteAllStreams(string[] path) => Call<Response, object>(true, () =>
        {
            var node = File(path);
            foreach (var name in node.Streams.Keys.Where(name => name != "").ToList())
            {
                node.Streams.Remove(name);
            }
            Log(ChangeType.Updated, node, path);
            return null;
        });

        public Response DeleteAltStream(string[] path, string name) => Call<Response, object>(true, () =>
        {
            var node = File(path);
            if (string.IsNullOrEmpty(name) || !node.Streams.Remove(name))
            {
                throw new Failure(ErrorCode.NotFound, "No alt stream: " + name);
            }
            Log(ChangeType.Updated, node, path);
            return null;
        });

        public ResponseOfItem3lbZ_Slvs Get(string[] path) => Call<ResponseOfItem3lbZ_Slvs, Item>(false, () => ToItem(path, Existing(path)));

        /// <summary>
        /// The first item of the folder, in its sorting, whose name contains name.
        /// </summary>
        public ResponseOfItem3lbZ_Slvs Find(string[] path, string name, ItemType filter) => Call<ResponseOfItem3lbZ_Slvs, Item>(false, () =>
        {
            var node = Sorted(Folder(path)).FirstOrDefault(child => child.Name.Contains(name, StringComparison.OrdinalIgnoreCase) &&
                (filter & (child.IsFolder ? ItemType.Folder : ItemType.File)) != 0) ?? throw new Failure(ErrorCode.NotFound, "Nothing matches " + name);
            return ToItem(path.Append(node.Name).ToArray(), node);
        });

        public ResponseOfItem3lbZ_Slvs CreateFolder(string[] path, string name) =>
            Call<ResponseOfItem3lbZ_Slvs, Item>(true, () => Add(path, name, new Node() { IsFolder = true }));

        public ResponseOfItem3lbZ_Slvs CreateFile(string[] path, string name, byte[] bytes) =>
            Call<ResponseOfItem3lbZ_Slvs, Item>(true, () => AddFile(path, name, bytes));

        public ResponseOfItem3lbZ_Slvs File_CreateFile(string[] path, string name, string filePath) =>
            Call<ResponseOfItem3lbZ_Slvs, Item>(true, () => AddFile(path, name, System.IO.File.ReadAllBytes(filePath)));

        public ResponseOfItem3lbZ_Slvs Pipe_CreateFile(string[] path, string name, string pipeName)
        {
            var bytes = ReadPipe(pipeName);
            return Call<ResponseOfItem3lbZ_Slvs, Item>(true, () => AddFile(path, name, bytes));
        }

        public ResponseOfItem3lbZ_Slvs Rename(string[] path, string name) => Call<ResponseOfItem3lbZ_Slvs, Item>(true, () =>
        {
            var node = Existing(path);
            if (path.Length == 0)
            {
                throw new Failure(ErrorCode.NotAllowed, "The root cannot be renamed.");
            }
            CheckName(Find(Parent(path)), name);
            node.Name = name;
            var newPath = Parent(path).Append(name).ToArray();
            Log(ChangeType.Renamed, node, newPath);
            return ToItem(newPath, node);
        });

        public ResponseOfItem3lbZ_Slvs Move(string[] src, string[] dst) => Call<ResponseOfItem3lbZ_Slvs, Item>(true, () =>
        {
            var node = Transfer(src, dst);
            Find(Parent(src)).Children.Remove(node);
            Find(dst).Children.Add(node);
            var newPath = dst.Append(node.Name).ToArray();
            Log(ChangeType.Moved, node, newPath);
            return ToItem(newPath, node);
        });

        public ResponseOfItem3lbZ_Slvs Copy(string[] src, string[] dst) => Call<ResponseOfItem3lbZ_Slvs, Item>(true, () =>
        {
            var node = Transfer(src, dst).Clone(true);
            return Add(dst, node.Name, node);
        });

        public ResponseOfArrayOfItem3lbZ_Slvs Enum(string[] path, ItemType filter) => Call<ResponseOfArrayOfItem3lbZ_Slvs, Item[]>(false, () =>
            Sorted(Folder(path)).Where(child => (filter & (child.IsFolder ? ItemType.Folder : ItemType.File)) != 0)
                .Select(child => ToItem(path.Append(child.Name).ToArray(), child)).ToArray());

        public ResponseOfArrayOfChange3lbZ_Slvs GetChanges(string[] path, long time, ItemType filter) => Call<ResponseOfArrayOfChange3lbZ_Slvs, Change[]>(false, () =>
            changes.Where(change => change.ChangeTime > time && (filter & change.ItemType) != 0 &&
                change.Path.Take(path.Length).SequenceEqual(path, StringComparer.OrdinalIgnoreCase)).ToArray());

        public ResponseOfstring GetMetadata(string[] path, string name) => Call<ResponseOfstring, string>(false, () =>
            Existing(path).Metadata.GetValueOrDefault(name) ?? throw new Failure(ErrorCode.NotFound, "No metadata: " + name));

        public ResponseOfstring Pipe_GetFileStream(string[] path, string name) =>
            Call<ResponseOfstring, string>(false, () => ServePipe(ReadStream(path, name)));

        public ResponseOfstring Pipe_GetImage(string[] path, int maxWidth, int maxHeight) =>
            Call<ResponseOfstring, string>(false, () => ServePipe(FileOfType(path).Streams[""]));

        public ResponseOfbase64Binary GetFileStream(string[] path, string name) =>
            Call<ResponseOfbase64Binary, byte[]>(false, () => ReadStream(path, name));

        public ResponseOfbase64Binary GetImage(string[] path, int maxWidth, int maxHeight) =>
            Call<ResponseOfbase64Binary, byte[]>(false, () => FileOfType(path).Streams[""]);

        public ResponseOfbase64Binary GetIconStream(string id) => Call<ResponseOfbase64Binary, byte[]>(false, () =>
            new[] { "folder", "unknown", "image", "video" }.Contains(id) ? blankIcon : throw new Failure(ErrorCode.NotFound, "No icon: " + id));

        public ResponseOfVideo3lbZ_Slvs GetVideo(string[] path) => Call<ResponseOfVideo3lbZ_Slvs, Video>(false, () =>
        {
            var node = FileOfType(path, FileType.Video);
            return new Video()
            {
                Status = VideoState.Ready,
                Streams = new[] { new VideoStream() { Size = Size(node) } },
            };
        });

        public ResponseOfCanDoIt3lbZ_Slvs CanMove(string[] src, string[] dst, bool localOnly) =>
            Call<ResponseOfCanDoIt3lbZ_Slvs, CanDoIt>(false, () => Can(src, dst));

        public ResponseOfCanDoIt3lbZ_Slvs CanCopy(string[] src, string[] dst, bool localOnly) =>
            Call<ResponseOfCanDoIt3lbZ_Slvs, CanDoIt>(false, () => Can(src, dst));
    }
}
