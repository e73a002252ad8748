/*
 * Checks that charges come from a GET on the exact path given, query string included. Also checks
 * that two overlapping GETs on one Service keep their replies, and that TakeReplyAsync hands them
 * out in the order they completed.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static PelnoFen.Tests.Server;

namespace PelnoFen.Tests;

public class WalletTests
{
    [Fact]
    public async Task RecentCharges_AreReadFromTheAccountRoute()
    {
        string asked = null;
        // The handler records the method and path but not the body. The reply's accountId matches
        // the Service Owner, a1.
        Routes((m, p, b) => { asked = m + " " + p; return Json(200, "{\"accountId\":\"a1\",\"charges\":[{\"status\":\"settled\"}]}"); });
        var reply = await new Service { Owner = "a1" }.ChargesJsonAsync("/api/account/charges?expectedAccountId=a1&limit=30&requestId=r1");
        Assert.Equal("GET /api/account/charges?expectedAccountId=a1&limit=30&requestId=r1", asked);
        Assert.Equal("settled", (string)reply["charges"][0]["status"]);
    }

    [Fact]
    public async Task KeptReplies_OfOverlappingCalls_EachReachTheirOwnCaller()
    {
        // The ledger route waits 1500 ms, so the refunds history request answers first. Each reply
        // echoes its own path, which lets the assertions tell them apart.
        Routes(async (m, p, b) => { if (p.StartsWith("/api/account/ledger")) await Task.Delay(1500); return Json(200, "{\"path\":\"" + p + "\"}"); });
        var api = new Service { Owner = "a1" };
        await Task.WhenAll(api.GetAsync("/api/account/ledger"), api.GetAsync("/api/account/refunds/history"));
        // The refunds reply is taken first even though ledger was requested first, so kept replies
        // follow completion order, not request order.
        Assert.Equal("/api/account/refunds/history", (string)(await api.TakeReplyAsync(200))["path"]);
        Assert.Equal("/api/account/ledger", (string)(await api.TakeReplyAsync(200))["path"]);
    }
}
