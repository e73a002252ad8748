using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static PelnoFen.Tests.Server;

namespace PelnoFen.Tests;

public class ComposeTests
{
    [Fact]
    public void DraftFiles_ReadOldAndNewShapesAndStoreOneArray()
    {
        var thread = new JObject { { "file", new JObject { { "name", "a.txt" } } } };
        Assert.Equal("a.txt", (string)Chat.DraftFiles(thread)[0]["name"]);
        var files = Chat.DraftFiles(thread); files.Add(new JObject { { "name", "b.png" } });
        Chat.StoreDraftFiles(thread, files);
        Assert.IsType<JArray>(thread["file"]);
        Assert.Equal(new[] { "a.txt", "b.png" }, Chat.DraftFiles(thread).ConvertAll(f => (string)f["name"]));
        Chat.StoreDraftFiles(thread, new List<JObject>());
        Assert.Null(thread["file"]);
        Assert.Empty(Chat.DraftFiles(thread));
    }

    [Fact]
    public async Task Send_PostsTheRequestWithItsImagesToTheChatRoute()
    {
        var image = new JObject { { "width", 1 }, { "height", 1 }, { "dataUrl", "data:image/png;base64,AA==" } };
        var request = new JObject { { "modelId", "m1" }, { "messages", new JArray(new JObject { { "role", "user" }, { "content", "看图" }, { "images", new JArray(image) } }) }, { "systemPrompt", "" }, { "webResearch", "off" } };
        string seen = null;
        Routes((m, p, b) => { seen = m + " " + p + " " + b; return Bytes("application/x-ndjson", Encoding.UTF8.GetBytes("{\"type\":\"done\"}\n")); });
        await new Service { Owner = "a1" }.Stream(request, e => Task.CompletedTask, CancellationToken.None);
        Assert.Equal("POST /api/chat " + request.ToString(Newtonsoft.Json.Formatting.None), seen);
        Assert.Equal("1", Headers["X-Yonder-Media"]);
    }

    [Fact]
    public async Task CloudThread_LeavesLocalFieldsOutSoAnUnchangedThreadIsNotWrittenAgain()
    {
        var server = new JObject { { "id", "t1" }, { "title", "a" }, { "draft", "hi" }, { "messages", new JArray() } };
        var local = (JObject)server.DeepClone(); local["file"] = new JArray(new JObject { { "name", "x.txt" } }); local["localDraftBranch"] = true;
        var cloud = Chat.CloudThread(local);
        Assert.True(JToken.DeepEquals(server, cloud));
        Assert.NotNull(local["file"]);
        bool put = false;
        Routes((m, p, b) => { put |= m == "PUT"; return Json(200, "{\"accountId\":\"a1\",\"revision\":3,\"workspace\":{\"sessions\":[" + server.ToString() + "]}}"); });
        await new Service { Owner = "a1" }.Sync(cloud, server);
        Assert.False(put);
        Assert.True(Chat.ReadableSession(cloud));
        Assert.False(Chat.ReadableSession(new JObject { { "deletedAt", 5 } }));
        Assert.False(Chat.ReadableSession(null));
    }
}
