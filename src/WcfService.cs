/*
 * Defines the WCF contract with the host, the client that calls it, and every type that crosses
 * the wire. Each client method hands its arguments straight to the channel, which ClientBase opens
 * on the first call, and returns the host's reply unchanged. Replies share the envelope
 * Response<T>, closed over one result type per named subclass. The item, change and error types
 * mirror the COM ones in ZpsCOMLib, except that optional numbers and times are nullable here.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

// The service reference to WcfServiceLibrary, the service that ZpsHost.exe runs, written by hand
// in the shape of a generated proxy.
namespace ZpsCOMLib.WcfService
{
    /// <summary>
    /// With no name or namespace given, WCF derives each operation's action from the default
    /// contract namespace, the interface name and the method name, so renaming any of them changes
    /// what the host must match.
    /// </summary>
    [ServiceContract]
    public interface IWcfApiService
    {
        /// <summary>
        /// Void operations are not marked one-way, so each still waits for the host's reply and
        /// receives its faults.
        /// </summary>
        [OperationContract] void Ping();
        /// <summary>
        /// IApiService declares Close, not OnClose, so the two names differ across the two
        /// contracts.
        /// </summary>
        [OperationContract] void OnClose();
        [OperationContract] void RefreshAuthorization();
        [OperationContract] void SetChanges(ChangesState state);
        [OperationContract] void RemoveFromCache(string[] path);
        [OperationContract] void OpenConsole();
        [OperationContract] void SetOfflineMode(bool value);
        [OperationContract] void Sleep(int ms);
        [OperationContract] bool IsBeta();
        [OperationContract] Response Init(string culture, string accessToken, string deviceId, string logId);
        /// <summary>
        /// From Init to DeleteAltStream every operation returns the untyped Response, so these
        /// calls carry no typed result.
        /// </summary>
        [OperationContract] Response Delete(string[] path);
        [OperationContract] Response SortByKey(string[] path, string key, bool descOrNewToBegin);
        [OperationContract] Response SortCustom(string[] path, string[] id);
        [OperationContract] Response UpdateMetadata(string[] path, string name, string jsonValue);
        [OperationContract] Response UpdateFileStream(string[] path, byte[] bytes, string name);
        [OperationContract] Response File_UpdateFileStream(string[] path, string filePath, string name);
        [OperationContract] Response Pipe_UpdateFileStream(string[] path, string pipeName, string streamName);
        [OperationContract] Response Pipe_UpdateImage(string[] path, string pipeName);
        [OperationContract] Response UpdateImage(string[] path, RotateFlipType rotateFlip, bool isAdobeRgb);
        [OperationContract] Response CallCustomOp(string[] path, string name);
        [OperationContract] Response Timeout(int timeout);
        [OperationContract] Response BeginTrans(string[] path, TransType type);
        [OperationContract] Response Rollback(string[] path);
        [OperationContract] Response Commit(string[] path);
        [OperationContract] Response DeleteAllStreams(string[] path);
        [OperationContract] Response DeleteAltStream(string[] path, string name);
        /// <summary>
        /// From here on, operations return a Response&lt;T&gt; subclass, so Result arrives typed:
        /// Item for single-item calls, Item[] for Enum, Change[] for GetChanges, and string,
        /// byte[], Video or CanDoIt for the rest.
        /// </summary>
        [OperationContract] ResponseOfItem3lbZ_Slvs Get(string[] path);
        [OperationContract] ResponseOfItem3lbZ_Slvs Find(string[] path, string name, ItemType filter);
        [OperationContract] ResponseOfItem3lbZ_Slvs CreateFolder(string[] path, string name);
        [OperationContract] ResponseOfItem3lbZ_Slvs CreateFile(string[] path, string name, byte[] bytes);
        [OperationContract] ResponseOfItem3lbZ_Slvs File_CreateFile(string[] path, string name, string filePath);
        [OperationContract] ResponseOfItem3lbZ_Slvs Pipe_CreateFile(string[] path, string name, string pipeName);
        [OperationContract] ResponseOfItem3lbZ_Slvs Rename(string[] path, string name);
        [OperationContract] ResponseOfItem3lbZ_Slvs Move(string[] src, string[] dst);
        [OperationContract] ResponseOfItem3lbZ_Slvs Copy(string[] src, string[] dst);
        [OperationContract] ResponseOfArrayOfItem3lbZ_Slvs Enum(string[] path, ItemType filter);
        /// <summary>
        /// Takes the time as a long and answers with Change records, each with its own Number and
        /// ChangeTime.
        /// </summary>
        [OperationContract] ResponseOfArrayOfChange3lbZ_Slvs GetChanges(string[] path, long time, ItemType filter);
        [OperationContract] ResponseOfstring GetMetadata(string[] path, string name);
        /// <summary>
        /// The Pipe_ reads answer with a string, while GetFileStream and GetImage answer with the
        /// bytes themselves.
        /// </summary>
        [OperationContract] ResponseOfstring Pipe_GetFileStream(string[] path, string name);
        [OperationContract] ResponseOfstring Pipe_GetImage(string[] path, int maxWidth, int maxHeight);
        [OperationContract] ResponseOfbase64Binary GetFileStream(string[] path, string name);
        [OperationContract] ResponseOfbase64Binary GetImage(string[] path, int maxWidth, int maxHeight);
        [OperationContract] ResponseOfbase64Binary GetIconStream(string id);
        [OperationContract] ResponseOfVideo3lbZ_Slvs GetVideo(string[] path);
        /// <summary>
        /// The answer arrives through Result as CanDoIt, No = 0 or Yes = 1, separately from Error.
        /// </summary>
        [OperationContract] ResponseOfCanDoIt3lbZ_Slvs CanMove(string[] src, string[] dst, bool localOnly);
        [OperationContract] ResponseOfCanDoIt3lbZ_Slvs CanCopy(string[] src, string[] dst, bool localOnly);
    }

    /// <summary>
    /// One client wraps one channel. After a communication failure WCF leaves the channel faulted
    /// and later calls through it throw, so a new client must be built to go on.
    /// </summary>
    public class WcfApiServiceClient : ClientBase<IWcfApiService>, IWcfApiService
    {
        /// <summary>
        /// The caller chooses the binding and the address, so nothing in this class fixes the
        /// transport.
        /// </summary>
        public WcfApiServiceClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        public void Ping() => Channel.Ping();
        public void OnClose() => Channel.OnClose();
        public void RefreshAuthorization() => Channel.RefreshAuthorization();
        public void SetChanges(ChangesState state) => Channel.SetChanges(state);
        public void RemoveFromCache(string[] path) => Channel.RemoveFromCache(path);
        public void OpenConsole() => Channel.OpenConsole();
        public void SetOfflineMode(bool value) => Channel.SetOfflineMode(value);
        public void Sleep(int ms) => Channel.Sleep(ms);
        public bool IsBeta() => Channel.IsBeta();
        public Response Init(string culture, string accessToken, string deviceId, string logId) => Channel.Init(culture, accessToken, deviceId, logId);
        public Response Delete(string[] path) => Channel.Delete(path);
        public Response SortByKey(string[] path, string key, bool descOrNewToBegin) => Channel.SortByKey(path, key, descOrNewToBegin);
        public Response SortCustom(string[] path, string[] id) => Channel.SortCustom(path, id);
        public Response UpdateMetadata(string[] path, string name, string jsonValue) => Channel.UpdateMetadata(path, name, jsonValue);
        /// <summary>
        /// Sends the whole byte array in one request message.
        /// </summary>
        public Response UpdateFileStream(string[] path, byte[] bytes, string name) => Channel.UpdateFileStream(path, bytes, name);
        public Response File_UpdateFileStream(string[] path, string filePath, string name) => Channel.File_UpdateFileStream(path, filePath, name);
        public Response Pipe_UpdateFileStream(string[] path, string pipeName, string streamName) => Channel.Pipe_UpdateFileStream(path, pipeName, streamName);
        public Response Pipe_UpdateImage(string[] path, string pipeName) => Channel.Pipe_UpdateImage(path, pipeName);
        public Response UpdateImage(string[] path, RotateFlipType rotateFlip, bool isAdobeRgb) => Channel.UpdateImage(path, rotateFlip, isAdobeRgb);
        public Response CallCustomOp(string[] path, string name) => Channel.CallCustomOp(path, name);
        public Response Timeout(int timeout) => Channel.Timeout(timeout);
        public Response BeginTrans(string[] path, TransType type) => Channel.BeginTrans(path, type);
        public Response Rollback(string[] path) => Channel.Rollback(path);
        public Response Commit(string[] path) => Channel.Commit(path);
        public Response DeleteAllStreams(string[] path) => Channel.DeleteAllStreams(path);
        public Response DeleteAltStream(string[] path, string name) => Channel.DeleteAltStream(path, name);
        public ResponseOfItem3lbZ_Slvs Get(string[] path) => Channel.Get(path);
        public ResponseOfItem3lbZ_Slvs Find(string[] path, string name, ItemType filter) => Channel.Find(path, name, filter);
        public ResponseOfItem3lbZ_Slvs CreateFolder(string[] path, string name) => Channel.CreateFolder(path, name);
        public ResponseOfItem3lbZ_Slvs CreateFile(string[] path, string name, byte[] bytes) => Channel.CreateFile(path, name, bytes);
        public ResponseOfItem3lbZ_Slvs File_CreateFile(string[] path, string name, string filePath) => Channel.File_CreateFile(path, name, filePath);
        public ResponseOfItem3lbZ_Slvs Pipe_CreateFile(string[] path, string name, string pipeName) => Channel.Pipe_CreateFile(path, name, pipeName);
        public ResponseOfItem3lbZ_Slvs Rename(string[] path, string name) => Channel.Rename(path, name);
        public ResponseOfItem3lbZ_Slvs Move(string[] src, string[] dst) => Channel.Move(src, dst);
        public ResponseOfItem3lbZ_Slvs Copy(string[] src, string[] dst) => Channel.Copy(src, dst);
        public ResponseOfArrayOfItem3lbZ_Slvs Enum(string[] path, ItemType filter) => Channel.Enum(path, filter);
        public ResponseOfArrayOfChange3lbZ_Slvs GetChanges(string[] path, long time, ItemType filter) => Channel.GetChanges(path, time, filter);
        public ResponseOfstring GetMetadata(string[] path, string name) => Channel.GetMetadata(path, name);
        public ResponseOfstring Pipe_GetFileStream(string[] path, string name) => Channel.Pipe_GetFileStream(path, name);
        public ResponseOfstring Pipe_GetImage(string[] path, int maxWidth, int maxHeight) => Channel.Pipe_GetImage(path, maxWidth, maxHeight);
        /// <summary>
        /// The stream's bytes come back whole in Result, so a large file travels in one reply
        /// message.
        /// </summary>
        public ResponseOfbase64Binary GetFileStream(string[] path, string name) => Channel.GetFileStream(path, name);
        public ResponseOfbase64Binary GetImage(string[] path, int maxWidth, int maxHeight) => Channel.GetImage(path, maxWidth, maxHeight);
        public ResponseOfbase64Binary GetIconStream(string id) => Channel.GetIconStream(id);
        public ResponseOfVideo3lbZ_Slvs GetVideo(string[] path) => Channel.GetVideo(path);
        public ResponseOfCanDoIt3lbZ_Slvs CanMove(string[] src, string[] dst, bool localOnly) => Channel.CanMove(src, dst, localOnly);
        public ResponseOfCanDoIt3lbZ_Slvs CanCopy(string[] src, string[] dst, bool localOnly) => Channel.CanCopy(src, dst, localOnly);
    }

    /// <summary>
    /// The shape that every response type shares.
    /// </summary>
    public class Response<T>
    {
        /// <summary>
        /// These attribute-free classes go through WCF's data contract serializer. It takes every
        /// public read/write property, names each element after it, writes them alphabetically with
        /// base-class members first, and places them in a namespace derived from
        /// ZpsCOMLib.WcfService. Renaming a property or moving a class therefore changes the wire
        /// form.
        /// </summary>
        public long Timestamp { get; set; }
        public long ChangeNumber { get; set; }
        public Error Error { get; set; }
        public Error Warning { get; set; }
        public OpenUrl OpenUrl { get; set; }
        public UICallback UICallback { get; set; }
        /// <summary>
        /// If the reply has no Result element, Result keeps its default (null for reference types,
        /// or 0 = No for CanDoIt), because a missing member is not an error by default.
        /// </summary>
        public T Result { get; set; }
    }

    /// <summary>
    /// Only primitives or null travel in Result.
    /// </summary>
    public class Response : Response<object> { }
    /// <summary>
    /// Each of these subclasses fixes T for one family of operations, and its class name is the
    /// data contract name WCF uses for it.
    /// </summary>
    public class ResponseOfstring : Response<string> { }
    public class ResponseOfbase64Binary : Response<byte[]> { }
    public class ResponseOfItem3lbZ_Slvs : Response<Item> { }
    public class ResponseOfArrayOfItem3lbZ_Slvs : Response<Item[]> { }
    public class ResponseOfArrayOfChange3lbZ_Slvs : Response<Change[]> { }
    public class ResponseOfVideo3lbZ_Slvs : Response<Video> { }
    public class ResponseOfCanDoIt3lbZ_Slvs : Response<CanDoIt> { }

    /// <summary>
    /// Wire twin of the COM Error; Code is the WcfService ErrorCode, whose members match the COM
    /// ErrorCode in order and value.
    /// </summary>
    public class Error
    {
        public ErrorCode Code { get; set; }
        public string Message { get; set; }
        public string Info { get; set; }
    }

    public class OpenUrl
    {
        public string Url { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool DefaultBrowser { get; set; }
        public string Text { get; set; }
    }

    public class UICallback
    {
        public UICallbackCode Code { get; set; }
        public UICallbackButton[] Buttons { get; set; }
        public string[] Path { get; set; }
        public string Message { get; set; }
    }

    public class UICallbackButton
    {
        public string CustomOp { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// Wire twin of the COM Change, with the same property names and types, except that the two
    /// enums come from this namespace.
    /// </summary>
    public class Change
    {
        public long Number { get; set; }
        public long ChangeTime { get; set; }
        public ChangeType ChangeType { get; set; }
        public ItemType ItemType { get; set; }
        public string[] Path { get; set; }
    }

    /// <summary>
    /// Wire form of the COM Item. Index, Size, MaxSize, Files, Folders, CreateTime and ModifyTime
    /// are nullable here, so code that builds a COM Item must turn each null into its placeholder,
    /// -1 or DateTime.MinValue; for example, a null Size becomes -1.
    /// </summary>
    public class Item
    {
        public string Id { get; set; }
        public int? Index { get; set; }
        public string DisplayName { get; set; }
        public string PageUrl { get; set; }
        public ItemType Type { get; set; }
        public FileType FileType { get; set; }
        public string Version { get; set; }
        public long? Size { get; set; }
        public long? MaxSize { get; set; }
        public int? Files { get; set; }
        public int? Folders { get; set; }
        public DateTime? CreateTime { get; set; }
        public DateTime? ModifyTime { get; set; }
        public AllowedOperations AllowedOperations { get; set; }
        public CustomOperations[] CustomOperations { get; set; }
        public ImageInfo ImageInfo { get; set; }
        public Icon[] Icons { get; set; }
        public SortKey Sorting { get; set; }
        public AltStream[] AltStreams { get; set; }
        /// <summary>
        /// This is not nullable, so a reply that leaves it out gives false.
        /// </summary>
        public bool EnableIndex { get; set; }
    }

    public class AllowedOperations
    {
        /// <summary>
        /// The CreateFile rule is the subclass type, so it arrives with AltStreams and UpdateImage
        /// as well as the RenamingRule members.
        /// </summary>
        public CreateFile CreateFile { get; set; }
        public RenamingRule CreateFolder { get; set; }
        public bool EnumFiles { get; set; }
        public bool EnumFolders { get; set; }
        public bool Delete { get; set; }
        public bool GetImage { get; set; }
        public RenamingRule Rename { get; set; }
        public SortKey[] SortKeys { get; set; }
        public bool UpdateStream { get; set; }
        public string[] SupportedFormats { get; set; }
        public ImageInfo UpdateImage { get; set; }
        public bool AltStreams { get; set; }
        public bool UpdateMetadata { get; set; }
        public bool GetMetadata { get; set; }
    }

    public class RenamingRule
    {
        public string Name { get; set; }
        public string InvalidChars { get; set; }
        public int MaxLength { get; set; }
        public bool OnlyOnce { get; set; }
    }

    /// <summary>
    /// Serialized with the inherited Name, InvalidChars, MaxLength and OnlyOnce first, then
    /// AltStreams and UpdateImage.
    /// </summary>
    public class CreateFile : RenamingRule
    {
        public bool AltStreams { get; set; }
        public ImageInfo UpdateImage { get; set; }
    }

    public class SortKey
    {
        public string DisplayName { get; set; }
        public string Key { get; set; }
        public bool DescOrNewToBegin { get; set; }
    }

    /// <summary>
    /// Width and Height are plain ints here, as on the COM side; only Item's counts and times are
    /// nullable.
    /// </summary>
    public class ImageInfo
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public ImageType Type { get; set; }
    }

    public class Icon
    {
        public string Id { get; set; }
        public string Tooltip { get; set; }
    }

    /// <summary>
    /// Length and each stream's Size are plain longs, not nullable like Item's Size.
    /// </summary>
    public class Video
    {
        public VideoState Status { get; set; }
        public long Length { get; set; }
        public VideoStream[] Streams { get; set; }
    }

    public class VideoStream
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public long Size { get; set; }
        public string Url { get; set; }
    }

    /// <summary>
    /// An item's custom operations arrive as an array of these, each with an OpenUrl of the same
    /// type that Response carries.
    /// </summary>
    public class CustomOperations
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public OpenUrl OpenUrl { get; set; }
    }

    /// <summary>
    /// One entry of Item.AltStreams, with a non-nullable Size.
    /// </summary>
    public class AltStream
    {
        public string Name { get; set; }
        public long Size { get; set; }
    }
}
