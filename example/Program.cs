// The COM caller's part: creates ApiService, as a desktop program would through COM, and works
// through a short flow, printing each answer.
using System;
using System.Linq;
using System.Text;
using ZpsCOMLib;

var api = new ApiService();

void Print(string call, Response response)
{
    // Result is shown by its runtime type: an Item by its DisplayName, an Item[] as names joined
    // by ", ", a byte[] decoded as UTF-8, and anything else as it is.
    var result = response.Result is Item item ? item.DisplayName :
        response.Result is Item[] items ? string.Join(", ", items.Select(i => i.DisplayName)) :
        response.Result is byte[] bytes ? Encoding.UTF8.GetString(bytes) : response.Result;
    // Error is read only when IsOK is false, which is exactly when Error is set, so a failure
    // prints as Code (Message).
    Console.WriteLine("{0}: {1} {2}", call, response.IsOK ? "OK" : response.Error.Code + " (" + response.Error.Message + ")", result);
}

var folder = new[] { "Example " + DateTime.Now.ToString("yyyyMMdd-HHmmss") };
Print("Init", api.Init("en-US", "example-token", "example-device", "example-log", false, "1.0"));
// An empty path addresses the root, and later paths list display names from there, so the steps
// must run in this order and the calls after Rename must name greeting.txt.
Print("CreateFolder", api.CreateFolder(new string[0], folder[0]));
Print("CreateFile", api.CreateFile(folder, "hello.txt", Encoding.UTF8.GetBytes("Hello, world")));
Print("Enum", api.Enum(folder, ItemType.All));
Print("GetFileStream", api.GetFileStream(folder.Append("hello.txt").ToArray(), ""));
Print("Rename", api.Rename(folder.Append("hello.txt").ToArray(), "greeting.txt"));
Print("UpdateMetadata", api.UpdateMetadata(folder.Append("greeting.txt").ToArray(), "tags", "[\"example\"]"));
Print("GetMetadata", api.GetMetadata(folder.Append("greeting.txt").ToArray(), "tags"));
Print("Delete", api.Delete(folder));
api.Close();
