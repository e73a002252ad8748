/*
 * Checks that signing out disconnects the session the server marks as current, finishes quietly
 * when the server answers 401, and raises Service.ResponseError on a 500. Also checks that listing
 * models returns the entries of the chat catalog.
 */
using System.Threading.Tasks;
using Xunit;
using static PelnoFen.Tests.Server;

namespace PelnoFen.Tests;

public class ThreadsTests
{
    [Fact]
    public async Task SignOut_EndsTheServerSessionAndTakesAGoneSessionAsEnded()
    {
        string seen = null;
        // The handler records only POST requests as path plus body. Every reply lists two
        // sessions, and only s2 has is_current set to the string "true", so s2 must be the one
        // disconnected.
        Routes((m, p, b) => { if (m == "POST") seen = p + " " + b; return Json(200, "{\"sessions\":[{\"id\":\"s1\",\"is_current\":\"false\"},{\"id\":\"s2\",\"is_current\":\"true\"}]}"); });
        await new Service { Owner = "a1" }.Logout();
        Assert.Equal("/api/account/sessions/disconnect {\"sessionId\":\"s2\"}", seen);
        // A 401 reply must let Logout complete without throwing.
        Routes((m, p, b) => Json(401, "{\"error\":\"x\"}"));
        await new Service { Owner = "a1" }.Logout();
        Routes((m, p, b) => Json(500, "{\"error\":\"x\"}"));
        await Assert.ThrowsAsync<Service.ResponseError>(() => new Service { Owner = "a1" }.Logout());
    }

    [Fact]
    public async Task MemberModels_RefreshReadsTheChatCatalog()
    {
        // Only a GET on /api/chat gets the catalog. Any other request gets an empty object, so the
        // test fails if Models reads from somewhere else.
        Routes((m, p, b) => Json(200, m == "GET" && p == "/api/chat" ? "{\"catalog\":[{\"id\":\"m1\",\"funding\":\"platform\"}]}" : "{}"));
        Assert.Equal("m1", (string)(await new Service().Models())[0]["id"]);
    }
}
