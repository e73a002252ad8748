using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static PelnoFen.Tests.Server;

namespace PelnoFen.Tests;

public class ServiceTests
{
    static Service SignedIn(string owner = "a1") => new Service { Owner = owner };

    static Reply Envelope(string owner, JArray sessions, int revision = 7) =>
        Json(200, new JObject { { "accountId", owner }, { "revision", revision }, { "workspace", new JObject { { "sessions", sessions } } } }.ToString());

    [Fact]
    public async Task Send_StreamAppliesEventsInOrderUntilDone()
    {
        Routes((m, p, b) => Bytes("application/x-ndjson", Encoding.UTF8.GetBytes("{\"type\":\"delta\",\"text\":\"a\"}\n\n{\"type\":\"delta\",\"text\":\"b\"}\n{\"type\":\"done\"}\n{\"type\":\"delta\",\"text\":\"late\"}\n")));
        var seen = new List<string>();
        await new Service().Stream(new JObject(), e => { seen.Add((string)e["text"] ?? (string)e["type"]); return Task.CompletedTask; }, CancellationToken.None);
        Assert.Equal(new[] { "a", "b", "done" }, seen);
    }

    [Theory]
    [InlineData("{\"type\":\"delta\",\"text\":\"a\"}\n{\"type\":\"error\",\"message\":\"boom\"}\n", "boom", 2)]
    [InlineData("{\"type\":\"delta\",\"text\":\"a\"}\n", "连接意外中断，请检查网络。", 1)]
    public async Task Send_StreamFailsOnErrorEventAndOnEndBeforeDone(string ndjson, string message, int applied)
    {
        Routes((m, p, b) => Bytes("application/x-ndjson", Encoding.UTF8.GetBytes(ndjson)));
        int count = 0;
        var error = await Assert.ThrowsAsync<IOException>(() => new Service().Stream(new JObject(), e => { count++; return Task.CompletedTask; }, CancellationToken.None));
        Assert.Equal(message, error.Message);
        Assert.Equal(applied, count);
    }

    [Theory]
    [InlineData(401)]
    [InlineData(403)]
    public async Task ErrorAnswer_BecomesResponseErrorAndDropsCachedPagesOnLostSession(int status)
    {
        Routes((m, p, b) => Json(status, "{\"error\":\"请重新登录\",\"code\":\"signed_out\"}"));
        var api = SignedIn();
        api.Pages["设置"] = new Service.PagePreview(new JObject());
        var error = await Assert.ThrowsAsync<Service.ResponseError>(() => api.Json("GET", "/api/account/hub"));
        Assert.Equal((status, "signed_out", "请重新登录"), (error.Status, error.Code, error.Message));
        Assert.Empty(api.Pages);
        Routes((m, p, b) => Json(500, "not json"));
        Assert.Equal(500, (await Assert.ThrowsAsync<Service.ResponseError>(() => api.Json("GET", "/api/chat"))).Status);
    }

    [Fact]
    public async Task Refresh_IdentityIsEmptyWhenTheSessionIsGone()
    {
        Routes((m, p, b) => Json(401, "{\"error\":\"x\"}"));
        Assert.Equal("", await new Service().Identity());
        Routes((m, p, b) => Json(200, "{\"account\":{\"id\":\"a1\",\"email\":\"a@b.c\"}}"));
        Assert.Equal("a1", await new Service().Identity());
    }

    [Fact]
    public async Task SyncConversation_WritesOverTheBaselineAndRefusesAnotherDevicesCopy()
    {
        var baseline = new JObject { { "id", "t1" }, { "title", "old" } };
        JObject put = null;
        Routes((m, p, b) => { if (m == "PUT") { put = JObject.Parse(b); return Json(200, "{\"accountId\":\"a1\"}"); } return Envelope("a1", new JArray(baseline.DeepClone())); });
        var edited = new JObject { { "id", "t1" }, { "title", "new" } };
        await SignedIn().Sync(edited, baseline);
        Assert.Equal("new", (string)put.SelectToken("workspace.sessions[0].title"));
        Assert.Equal(7, (int)put["revision"]);

        put = null;
        var stale = new JObject { { "id", "t1" }, { "title", "older" } };
        await Assert.ThrowsAsync<IOException>(() => SignedIn().Sync(edited, stale));
        Assert.Null(put);
    }

    [Fact]
    public async Task DeleteConversations_TombstonesAndRefusesAChangedOne()
    {
        var row = new JObject { { "id", "t1" }, { "title", "a" }, { "messages", new JArray("x") }, { "file", new JObject() } };
        JObject put = null;
        Routes((m, p, b) => { if (m == "PUT") { put = JObject.Parse(b); return Json(200, "{\"accountId\":\"a1\"}"); } return Envelope("a1", new JArray(row.DeepClone())); });
        await SignedIn().TrashHistory(new List<JObject> { (JObject)row.DeepClone() });
        var gone = (JObject)put.SelectToken("workspace.sessions[0]");
        Assert.True((long)gone["purgedAt"] > 0);
        Assert.Empty((JArray)gone["messages"]);
        Assert.Null(gone["file"]);

        put = null;
        var changed = (JObject)row.DeepClone(); changed["title"] = "b";
        await Assert.ThrowsAsync<IOException>(() => SignedIn().TrashHistory(new List<JObject> { changed }));
        Assert.Null(put);
    }

    [Fact]
    public async Task WorkResult_DownloadChecksSizeLengthAndHash()
    {
        byte[] result = Encoding.UTF8.GetBytes("成果");
        string sha = Convert.ToHexString(SHA256.HashData(result)).ToLowerInvariant();
        byte[] served = result;
        Routes((m, p, b) => Bytes("application/octet-stream", served));
        Assert.Equal(result, await new Service().DownloadWork("/api/work-results?id=1", result.Length, sha));
        served = result.Take(3).ToArray();
        await Assert.ThrowsAsync<IOException>(() => new Service().DownloadWork("/api/work-results?id=1", result.Length, sha));
        served = result.Concat(new byte[] { 1 }).ToArray();
        Assert.Equal("成果大小已变化。", (await Assert.ThrowsAsync<IOException>(() => new Service().DownloadWork("/api/work-results?id=1", result.Length, sha))).Message);
        served = result;
        await Assert.ThrowsAsync<IOException>(() => new Service().DownloadWork("/api/work-results?id=1", result.Length, new string('0', 64)));
    }

    [Fact]
    public async Task ExportAccount_RefusesNonJsonAndAnAccountSwitch()
    {
        Routes((m, p, b) => Bytes("text/html", Encoding.UTF8.GetBytes("<html/>")));
        var api = SignedIn();
        await Assert.ThrowsAsync<IOException>(() => api.DownloadAccountExport("a1", new MemoryStream(), CancellationToken.None));
        Routes(async (m, p, b) => { api.Owner = "a2"; await Task.Yield(); return Json(200, "{\"account\":{}}"); });
        var error = await Assert.ThrowsAsync<IOException>(() => api.DownloadAccountExport("a1", new MemoryStream(), CancellationToken.None));
        Assert.Equal("登录账户已改变，请重新导出。", error.Message);
    }

    [Fact]
    public async Task Library_ConcurrentCallersShareOneFetchAndAHalfListFails()
    {
        int files = 0; var gate = new TaskCompletionSource();
        Routes(async (m, p, b) =>
        {
            if (p.StartsWith("/api/files")) { Interlocked.Increment(ref files); await gate.Task; return Json(200, "{\"files\":[]}"); }
            return Json(200, "{\"projects\":[]}");
        });
        var api = SignedIn();
        var first = api.LibraryIndex(); var second = api.LibraryIndex();
        gate.SetResult();
        Assert.Same(await first, await second);
        Assert.Equal(1, files);

        Routes((m, p, b) => Json(200, p.StartsWith("/api/files") ? "{\"files\":[]}" : "{}"));
        await Assert.ThrowsAsync<IOException>(() => SignedIn().LibraryIndex());
    }
}
