/*
 * Declares the COM face of the service: a few settable properties, lifecycle calls, and one method
 * per operation on items addressed by string-array paths. The Guid fixes the interface's identity
 * for COM clients, and declaration order fixes the slot each method takes, so changing either
 * breaks clients built against it. Most calls return a Response whose Error marks failure and
 * whose Result carries the answer; the calls declared void return no Response.
 */
using System.Runtime.InteropServices;

namespace ZpsCOMLib
{
    /// <summary>
    /// The COM interface of ApiService.
    /// </summary>
    [Guid("5B0F3F46-8E0C-4C5B-9D0A-6A1B2E7C4D31")]
    [ComVisible(true)]
    public interface IApiService
    {
        string ID { get; set; }
        ServiceState State { get; set; }
        bool UseDirectCall { get; set; }
        string ZAToken { get; set; }
        string LastError { get; set; }

        Response TestError();
        void Ping();
        void Close();
        void RefreshAuthorization();
        Response GetChanges(string[] path, long time, ItemType filter);
        void SetChanges(ChangesState state);
        /// <summary>
        /// Takes two more arguments than the host's IWcfApiService.Init, useDirectCall and version,
        /// so those two do not travel in that call.
        /// </summary>
        Response Init(string culture, string accessToken, string deviceId, string logId, bool useDirectCall, string version);
        Response Get(string[] path);
        Response Enum(string[] path, ItemType filter);
        Response Find(string[] path, string name, ItemType filter);
        Response CreateFolder(string[] path, string name);
        /// <summary>
        /// The data for a new file or stream comes in one of three forms across the variants: a
        /// byte array here, a file path in the File_ methods, or a pipe name in the Pipe_ methods.
        /// </summary>
        Response CreateFile(string[] path, string name, byte[] bytes);
        Response File_CreateFile(string[] path, string name, string filePath);
        Response Delete(string[] path);
        Response SortByKey(string[] path, string key, bool descOrNewToBegin);
        Response SortCustom(string[] path, string[] id);
        Response Rename(string[] path, string name);
        Response UpdateMetadata(string[] path, string name, string jsonValue);
        Response UpdateFileStream(string[] path, byte[] bytes, string name);
        Response File_UpdateFileStream(string[] path, string filePath, string name);
        Response GetFileStream(string[] path, string name);
        Response Pipe_GetFileStream(string[] path, string name);
        Response Pipe_GetImage(string[] path, int maxWidth, int maxHeight);
        Response Pipe_UpdateFileStream(string[] path, string pipeName, string streamName);
        Response Pipe_UpdateImage(string[] path, string pipeName);
        Response Pipe_CreateFile(string[] path, string name, string pipeName);
        Response GetImage(string[] path, int maxWidth, int maxHeight);
        Response CallCustomOp(string[] path, string name);
        void RemoveFromCache(string[] path);
        void OpenConsole();
        Response CanMove(string[] src, string[] dst, bool localOnly);
        Response CanCopy(string[] src, string[] dst, bool localOnly);
        Response Move(string[] src, string[] dst);
        Response Copy(string[] src, string[] dst);
        Response Timeout(int timeout);
        Response GetIconStream(string id);
        Response BeginTrans(string[] path, TransType type);
        Response Rollback(string[] path);
        Response Commit(string[] path);
        Response DeleteAllStreams(string[] path);
        Response DeleteAltStream(string[] path, string name);
        Response UpdateImage(string[] path, RotateFlipType rotateFlip, bool isAdobeRgb);
        Response GetMetadata(string[] path, string name);
        Response GetVideo(string[] path);
        void SetOfflineMode(bool value);
        void Sleep(int ms);
        bool IsBeta();
    }
}
