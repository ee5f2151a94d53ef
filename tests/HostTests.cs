/*
 * Runs groups of ApiService calls against a live host process: browsing, creating, changing,
 * streams, images and videos, metadata, transactions, change logging, session control, history and
 * direct calls. Each test's constructor calls Init and creates a new folder named by a GUID, and
 * In builds paths beneath it, so tests don't see each other's items even though they share the
 * host. Ok asserts success and casts Result, so a failed call shows its code and message. WithPipe
 * and ReadPipe serve the other end of the named pipes used by the Pipe_ calls, and TempFile
 * supplies the paths used by the File_ calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ZpsCOMLib.Tests
{
    /// <summary>
    /// Each job through ApiService as the program calls it, against the host that ApiService
    /// starts itself. Each test works in a folder of its own; the tests share one host.
    /// </summary>
    public class HostTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own ApiService and
        /// folder.
        /// </summary>
        readonly ApiService api = new ApiService();
        readonly string[] folder = { Guid.NewGuid().ToString("N") };

        public HostTests()
        {
            // Init with a non-empty token succeeds here; the connect test shows that an empty
            // token is answered with RequireAuthorization.
            Ok<object>(api.Init("en-US", "token", "device", "log", false, "1.0"));
            Ok<Item>(api.CreateFolder(new string[0], folder[0]));
        }

        /// <summary>
        /// Paths are arrays of names from the root. For example, In("a") gives { folder, "a" }, and
        /// In() gives the test folder itself.
        /// </summary>
        string[] In(params string[] names) => folder.Concat(names).ToArray();

        static T Ok<T>(Response response)
        {
            // The failure message is built only when the call failed, because Error is read only
            // in that case.
            Assert.True(response.IsOK, response.IsOK ? null : response.Error.Code + ": " + response.Error.Message);
            // If Result has another type the cast throws, so a wrong result type also fails the
            // test.
            return (T)response.Result;
        }

        static string[] Names(Response response) => Ok<Item[]>(response).Select(item => item.DisplayName).ToArray();

        static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

        static string Text(Response response) => Encoding.UTF8.GetString(Ok<byte[]>(response));

        /// <summary>
        /// Serves bytes on a new pipe while call runs with its name.
        /// </summary>
        static Response WithPipe(string text, Func<string, Response> call)
        {
            var name = "test." + Guid.NewGuid().ToString("N");
            // The pipe allows one instance and only writes, so the host can only read from it. The
            // asynchronous option lets the connection wait without holding a thread.
            var pipe = new NamedPipeServerStream(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // The server task starts before call, so the pipe is already waiting when the host
            // connects by the name it is given.
            var serving = Task.Run(async () =>
            {
                using (pipe)
                {
                    await pipe.WaitForConnectionAsync();
                    await pipe.WriteAsync(Bytes(text));
                }
            });
            var response = call(name);
            // Waiting here surfaces any pipe error in the test and makes sure the bytes were
            // written and the pipe closed before the response is checked.
            serving.Wait();
            return response;
        }

        static string ReadPipe(string name)
        {
            using (var pipe = new NamedPipeClientStream(".", name, PipeDirection.In))
            using (var reader = new StreamReader(pipe))
            {
                // Connect throws TimeoutException if nothing serves the name the host returned
                // within 5000 ms.
                pipe.Connect(5000);
                return reader.ReadToEnd();
            }
        }

        static string TempFile(string text)
        {
            // GetTempFileName creates an empty file and returns its path, which is then filled
            // with the text.
            var path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ConnectingStartsTheHostAndReconnectsAfterClose()
        {
            var fresh = new ApiService();

            // A host process must exist after this Init, even though Init answered
            // RequireAuthorization.
            Assert.Equal(ErrorCode.RequireAuthorization, fresh.Init("en-US", "", "device", "log", false, "1.0").Error.Code);
            Assert.NotEmpty(Process.GetProcessesByName("ZpsHost.exe"));
            fresh.Ping();
            Assert.False(fresh.IsBeta());
            fresh.Close();
            // After Close, the next call must connect again on its own and leave State at Ready.
            Ok<Item>(fresh.Get(In()));
            Assert.Equal(ServiceState.Ready, fresh.State);
            // The keep-alive thread is read from the private static field pingThread. Because it
            // is a background thread, it does not keep the test process alive.
            var keepAlive = (Thread)typeof(ApiService).GetField("pingThread", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.True(keepAlive.IsBackground);
        }

        [Fact]
        public void AFailedConnectIsRetriedOnTheNextCall()
        {
            var host = Path.Combine(AppContext.BaseDirectory, "ZpsHost.exe");
            // Every running host is killed and the program file renamed, so the next connect
            // cannot start a host.
            foreach (var process in Process.GetProcessesByName("ZpsHost.exe"))
            {
                process.Kill();
                process.WaitForExit();
            }
            File.Move(host, host + ".away");
            var fresh = new ApiService();
            try
            {
                fresh.Ping();
                // Ping doesn't throw when the connect fails; the failure shows only as State
                // Error.
                Assert.Equal(ServiceState.Error, fresh.State);
            }
            finally
            {
                // The file is restored in finally so later tests can start the host again.
                File.Move(host + ".away", host);
            }

            // On the same instance, the next call tries the connect again and now succeeds.
            Ok<Item>(fresh.Get(new string[0]));
        }

        [Fact]
        public void BrowsingFiltersSortsAndFinds()
        {
            Ok<Item>(api.CreateFile(folder, "b.txt", new byte[3]));
            Ok<Item>(api.CreateFile(folder, "a.txt", new byte[5]));
            Ok<Item>(api.CreateFolder(folder, "c"));

            var item = Ok<Item>(api.Get(In("b.txt")));
            Assert.Equal(1, item.Index);
            Assert.Equal(3, item.Size);
            // With ItemType.File the folder c is left out, and the files are listed a.txt then
            // b.txt.
            Assert.Equal(new[] { "a.txt", "b.txt" }, Names(api.Enum(folder, ItemType.File)));
            Ok<object>(api.SortByKey(folder, "Size", true));
            // After SortByKey on Size the order is a.txt (5 bytes), b.txt (3 bytes), then the
            // folder c, and the folder's Sorting remembers the key.
            Assert.Equal(new[] { "a.txt", "b.txt", "c" }, Names(api.Enum(folder, ItemType.All)));
            Assert.Equal("Size", Ok<Item>(api.Get(folder)).Sorting.Key);
            var ids = Ok<Item[]>(api.Enum(folder, ItemType.All)).Select(i => i.Id).Reverse().ToArray();
            // Passing the current ids in reverse to SortCustom fixes exactly that order for later
            // Enum calls.
            Ok<object>(api.SortCustom(folder, ids));
            Assert.Equal(new[] { "c", "b.txt", "a.txt" }, Names(api.Enum(folder, ItemType.All)));
            // Find ignores case, so .TXT matches a file and b.txt is returned. Asking only for
            // files, the folder c is not found.
            Assert.Equal("b.txt", Ok<Item>(api.Find(folder, ".TXT", ItemType.File)).DisplayName);
            Assert.Equal(ErrorCode.NotFound, api.Find(folder, "c", ItemType.File).Error.Code);
        }

        [Fact]
        public void CreatingFoldersAndFilesFromBytesFilesAndPipes()
        {
            Assert.Equal(ItemType.Folder, Ok<Item>(api.CreateFolder(folder, "sub")).Type);
            Assert.Equal(3, Ok<Item>(api.CreateFile(folder, "bytes.txt", new byte[3])).Size);
            Assert.Equal(9, Ok<Item>(api.File_CreateFile(folder, "file.txt", TempFile("from file"))).Size);
            // Sizes are UTF-8 byte counts of the texts: "from file" is 9 bytes and "via pipe" is
            // 8.
            Assert.Equal(8, Ok<Item>(WithPipe("via pipe", pipe => api.Pipe_CreateFile(folder, "pipe.txt", pipe))).Size);

            // The folder counts one subfolder and three files.
            Assert.Equal(new[] { 1, 3 }, new[] { Ok<Item>(api.Get(folder)).Folders, Ok<Item>(api.Get(folder)).Files });
            // Names clash regardless of case, so SUB is refused next to sub. Using a file as the
            // parent gives InvalidPath.
            Assert.Equal(ErrorCode.NotAllowed, api.CreateFolder(folder, "SUB").Error.Code);
            Assert.Equal(ErrorCode.InvalidPath, api.CreateFile(In("bytes.txt"), "x", new byte[0]).Error.Code);
        }

        [Fact]
        public void ChangingRenamesDeletesMovesAndCopies()
        {
            Ok<Item>(api.CreateFile(folder, "f.txt", new byte[1]));
            Ok<Item>(api.CreateFolder(folder, "dst"));

            Assert.Equal("g.txt", Ok<Item>(api.Rename(In("f.txt"), "g.txt")).DisplayName);
            // CanCopy says Yes into the empty dst. Once dst holds g.txt, CanMove says No, and
            // moving the folder into its own child is No as well.
            Assert.Equal(CanDoIt.Yes, Ok<CanDoIt>(api.CanCopy(In("g.txt"), In("dst"), true)));
            Ok<Item>(api.Copy(In("g.txt"), In("dst")));
            Assert.Equal(CanDoIt.No, Ok<CanDoIt>(api.CanMove(In("g.txt"), In("dst"), true)));
            Assert.Equal(CanDoIt.No, Ok<CanDoIt>(api.CanMove(folder, In("dst"), true)));
            // Deleting the copy clears the way for the move.
            Ok<object>(api.Delete(In("dst", "g.txt")));
            Assert.Equal(CanDoIt.Yes, Ok<CanDoIt>(api.CanMove(In("g.txt"), In("dst"), true)));
            Ok<Item>(api.Move(In("g.txt"), In("dst")));

            Assert.Equal(new[] { "dst" }, Names(api.Enum(folder, ItemType.All)));
            Assert.Equal(new[] { "g.txt" }, Names(api.Enum(In("dst"), ItemType.All)));
            // Moving a folder into itself is NotAllowed.
            Assert.Equal(ErrorCode.NotAllowed, api.Move(In("dst"), In("dst")).Error.Code);
        }

        [Fact]
        public void StreamsAreWrittenAndReadByBytesFilesAndPipes()
        {
            var file = In("s.txt");
            Ok<Item>(api.CreateFile(folder, "s.txt", Bytes("main")));

            // Streams are named: the empty name is the main content, and any other name is an
            // alternate stream that leaves the main content untouched.
            Ok<object>(api.UpdateFileStream(file, Bytes("alt"), "alt"));
            Assert.Equal("main", Text(api.GetFileStream(file, "")));
            Assert.Equal("alt", Text(api.GetFileStream(file, "alt")));
            Ok<object>(api.File_UpdateFileStream(file, TempFile("from file"), ""));
            Assert.Equal("from file", Text(api.GetFileStream(file, "")));
            Ok<object>(WithPipe("piped", pipe => api.Pipe_UpdateFileStream(file, pipe, "piped")));
            // Pipe_GetFileStream answers with a pipe name, which the test then reads to the end.
            Assert.Equal("piped", ReadPipe(Ok<string>(api.Pipe_GetFileStream(file, "piped"))));

            Ok<object>(api.DeleteAltStream(file, "alt"));
            Assert.Equal(ErrorCode.NotFound, api.GetFileStream(file, "alt").Error.Code);
            // After alt is deleted, only piped remains among the alternate streams.
            Assert.Equal("piped", Assert.Single(Ok<Item>(api.Get(file)).AltStreams).Name);
            Ok<object>(api.DeleteAllStreams(file));
            Assert.Empty(Ok<Item>(api.Get(file)).AltStreams);
            // DeleteAllStreams removes the alternate streams but keeps the main content written
            // from the file.
            Assert.Equal("from file", Text(api.GetFileStream(file, "")));
        }

        [Fact]
        public void ImagesAndVideosKeepTheirBytes()
        {
            var image = In("p.png");
            var item = Ok<Item>(api.CreateFile(folder, "p.png", Bytes("png")));

            // ImageInfo reports Png even though the content is only three text bytes, and GetImage
            // returns those bytes unchanged.
            Assert.Equal(ImageType.Png, item.ImageInfo.Type);
            Assert.Equal("png", Text(api.GetImage(image, 10, 10)));
            Ok<object>(api.UpdateImage(image, RotateFlipType.Rotate90FlipNone, true));
            Ok<object>(WithPipe("new png", pipe => api.Pipe_UpdateImage(image, pipe)));
            Assert.Equal("new png", ReadPipe(Ok<string>(api.Pipe_GetImage(image, 10, 10))));
            // After the rotation and the piped update, Version reads 2.
            Assert.Equal("2", Ok<Item>(api.Get(image)).Version);
            Assert.NotEmpty(Ok<byte[]>(api.GetIconStream(item.Icons[0].Id)));

            Ok<Item>(api.CreateFile(folder, "v.mp4", new byte[7]));
            var video = Ok<Video>(api.GetVideo(In("v.mp4")));
            // A 7-byte .mp4 gives a Ready video with one stream of that size, and asking it for an
            // image is NotAllowed.
            Assert.Equal(VideoState.Ready, video.Status);
            Assert.Equal(7, Assert.Single(video.Streams).Size);
            Assert.Equal(ErrorCode.NotAllowed, api.GetImage(In("v.mp4"), 10, 10).Error.Code);
        }

        [Fact]
        public void MetadataIsStoredByName()
        {
            // Metadata is stored as the given string under its name; an unknown name gives
            // NotFound.
            Ok<object>(api.UpdateMetadata(folder, "tags", "[\"a\"]"));

            Assert.Equal("[\"a\"]", Ok<string>(api.GetMetadata(folder, "tags")));
            Assert.Equal(ErrorCode.NotFound, api.GetMetadata(folder, "none").Error.Code);
        }

        [Fact]
        public void RollbackRestoresTheFolderAndCommitKeepsTheChange()
        {
            Ok<object>(api.BeginTrans(folder, TransType.Update));
            Ok<Item>(api.CreateFile(folder, "rolled back", new byte[1]));
            Ok<object>(api.Rollback(folder));
            // Rollback undoes the file created inside the Update transaction, leaving the folder
            // empty, while Commit below keeps its file.
            Assert.Empty(Names(api.Enum(folder, ItemType.All)));

            Ok<object>(api.BeginTrans(folder, TransType.Upload));
            Ok<Item>(api.CreateFile(folder, "committed", new byte[1]));
            Ok<object>(api.Commit(folder));
            Assert.Equal(new[] { "committed" }, Names(api.Enum(folder, ItemType.All)));
        }

        [Fact]
        public void ChangesAreLoggedWhileEnabled()
        {
            var time = api.Get(folder).Timestamp;
            // The timestamp is read before the sleep, so the changes made afterwards carry a later
            // time.
            Thread.Sleep(5);
            api.SetChanges(ChangesState.Enabled);
            Ok<Item>(api.CreateFolder(folder, "new"));
            Ok<Item>(api.CreateFile(In("new"), "n.txt", new byte[1]));
            api.SetChanges(ChangesState.Disabled);
            Ok<Item>(api.CreateFile(folder, "unlogged.txt", new byte[1]));

            // Only the file created while logging was on appears for ItemType.File; unlogged.txt
            // was created after logging was disabled.
            var change = Assert.Single(Ok<Change[]>(api.GetChanges(folder, time, ItemType.File)));
            Assert.Equal(ChangeType.Created, change.ChangeType);
            // Change paths are full arrays from the root, including the subfolder.
            Assert.Equal(In("new", "n.txt"), change.Path);
            // With ItemType.All the logged folder creation counts too, giving 2.
            Assert.Equal(2, Ok<Change[]>(api.GetChanges(folder, time, ItemType.All)).Length);
            // Asking from the last change's own time returns nothing, so a change at exactly that
            // time is not included.
            Assert.Empty(Ok<Change[]>(api.GetChanges(folder, change.ChangeTime, ItemType.All)));
        }

        [Fact]
        public void SessionControl()
        {
            // Offline mode refuses changes but still serves reads. It is switched off in finally
            // so later tests can write.
            api.SetOfflineMode(true);
            try
            {
                Assert.Equal(ErrorCode.NotAllowed, api.CreateFolder(folder, "offline").Error.Code);
                Ok<Item>(api.Get(folder));
            }
            finally
            {
                api.SetOfflineMode(false);
            }

            api.RefreshAuthorization();
            Ok<Item>(api.Get(folder));
            var get = string.Format("Get(/{0})", folder[0]);
            // After RefreshAuthorization, the last three History entries are the Get request,
            // TryItAgainException, and the Get request again.
            Assert.Equal(new[] { get, "TryItAgainException", get }, api.History.Skip(api.History.Count - 3));

            var timeout = api.Timeout(10);
            Assert.Equal(ErrorCode.UnknownError, timeout.Error.Code);
            // Timeout(10) fails as UnknownError, and its Info starts with the exception type
            // System.TimeoutException.
            Assert.StartsWith("System.TimeoutException", timeout.Error.Info);
            api.Sleep(10);
            api.RemoveFromCache(folder);
            api.OpenConsole();
            Assert.Equal("OK", api.CallCustomOp(folder, "Properties").UICallback.Buttons[0].Text);
            // None of these session calls leaves the instance in the Error state.
            Assert.Equal(ServiceState.Ready, api.State);
        }

        [Fact]
        public void HistoryRecordsErrorsAndKeepsTheLast20()
        {
            var response = api.Get(In("missing"));
            // A failed call adds one History line made of the request, the error code and the
            // message in parentheses.
            Assert.Equal(string.Format("Get(/{0}/missing) => NotFound ({1})", folder[0], response.Error.Message), api.History.Last.Value);

            for (var i = 0; i < 25; i++)
            {
                api.Get(In(i.ToString()));
            }
            // After 25 more failed calls History holds only 20 entries, with the newest last.
            Assert.Equal(20, api.History.Count);
            Assert.StartsWith(string.Format("Get(/{0}/24)", folder[0]), api.History.Last.Value);
        }

        [Fact]
        public void FailedCommitOrRollbackLeavesStateAtError()
        {
            Assert.Equal(ErrorCode.NotFound, api.Commit(folder).Error.Code);
            // Commit without BeginTrans answers NotFound and sets State to Error.
            Assert.Equal(ServiceState.Error, api.State);

            // State is set back to Ready by hand so that the Rollback check starts clean.
            api.State = ServiceState.Ready;
            Assert.Equal(ErrorCode.NotFound, api.Rollback(folder).Error.Code);
            Assert.Equal(ServiceState.Error, api.State);
        }

        [Fact]
        public void DirectCallRunsOnTheCallersThread()
        {
            var direct = new ApiService();
            // With true as the fifth Init argument, UseDirectCall is set and calls still succeed
            // as usual.
            Ok<object>(direct.Init("en-US", "token", "device", "log", true, "1.0"));

            Assert.True(direct.UseDirectCall);
            Assert.Equal("direct", Ok<Item>(direct.CreateFolder(folder, "direct")).DisplayName);
        }
    }
}
