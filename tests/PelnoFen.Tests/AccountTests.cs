using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static PelnoFen.Tests.Server;

namespace PelnoFen.Tests;

public class AccountTests
{
    [Fact]
    public async Task LoginSessions_ReadsAPageAndDisconnectsBySessionId()
    {
        string posted = null;
        Routes((m, p, b) => { if (m == "POST" && p == "/api/account/sessions/disconnect") { posted = b; return Json(200, "{\"ok\":true}"); }
            return Json(p == "/api/account/sessions?expectedAccountId=a1&limit=5" ? 200 : 404, "{\"sessions\":[{\"id\":\"s1\",\"is_current\":\"true\"}],\"nextCursor\":7}"); });
        var api = new Service { Owner = "a1" };
        var page = await api.ActivityJsonAsync("/api/account/sessions?expectedAccountId=a1&limit=5");
        Assert.Equal(("s1", 7L), ((string)page["sessions"][0]["id"], (long)page["nextCursor"]));
        await api.AccountPostAsync("/api/account/sessions/disconnect", "{\"sessionId\":\"s2\"}");
        Assert.Equal("s2", (string)JObject.Parse(posted)["sessionId"]);
    }

    [Fact]
    public async Task VerifyEmail_ARefusalGivesItsStatusAndBodyOnce()
    {
        Routes((m, p, b) => m == "POST" ? Json(400, "{\"error\":\"凭据无效\"}") : Json(200, "{\"account\":{\"email\":\"a@b.c\"}}"));
        var api = new Service { Owner = "a1" };
        Assert.Equal(400, await api.PostAsync("/api/account/email?expectedAccountId=a1", new JObject { ["ticket"] = "x" }));
        Assert.Equal("凭据无效", (string)(await api.TakeReplyAsync(400))["error"]);
        Assert.False((await api.TakeReplyAsync(400)).HasValues);
        Assert.Equal(200, await api.GetAsync("/api/account"));
        Assert.Equal("a@b.c", (string)(await api.TakeReplyAsync(200)).SelectToken("account.email"));
    }

    [Theory]
    [InlineData("{\"accountId\":\"a1\",\"sessions\":[]}", true)]
    [InlineData("{\"rows\":[{\"accountId\":\"a1\"}]}", false)]
    [InlineData("{\"accountId\":\"a2\"}", false)]
    [InlineData("{\"accountId\":\"a1\"} {}", false)]
    [InlineData("[]", false)]
    public void Export_OnlyTheOwnersSingleObjectPasses(string json, bool passes)
    {
        var path = Path.GetTempFileName(); File.WriteAllText(path, json);
        try { if (passes) Chat.VerifyAccountExport(path, "a1"); else Assert.ThrowsAny<System.Exception>(() => Chat.VerifyAccountExport(path, "a1")); }
        finally { File.Delete(path); }
    }

    [Theory]
    [InlineData("7", 7L)]
    [InlineData("\"12\"", 12L)]
    [InlineData("-1", null)]
    [InlineData("1.5", null)]
    [InlineData("null", null)]
    public void Sessions_CursorIsANonNegativeInteger(string json, long? cursor)
    {
        var chat = new Chat();
        Assert.Equal(cursor, chat.ParseCursor(JToken.Parse(json)));
        Assert.Equal(cursor.HasValue, chat.receivedCursor);
    }
}
