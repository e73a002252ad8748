using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelnoFen;

/// <summary>Account rules that need no WPF type (compiled into the tests too).</summary>
internal sealed partial class Chat
{
    /// <summary>Set by ParseCursor: the last page named a next cursor.</summary>
    internal bool receivedCursor;

    /// <summary>A page cursor is a non-negative integer, sent as a number or as its digits; anything else ends paging.</summary>
    internal long? ParseCursor(JToken token)
    {
        long value = 0;
        receivedCursor = token != null && (token.Type == JTokenType.Integer || token.Type == JTokenType.String) && long.TryParse((string)token, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        return receivedCursor ? value : (long?)null;
    }

    internal string NormalizedEmail(string text) => (text ?? "").Trim().ToLowerInvariant();

    /// <summary>The string, or fallback when it is missing, null or empty.</summary>
    internal static string Text(JToken token, string fallback)
    {
        var text = token == null || token.Type == JTokenType.Null ? null : (string)token;
        return string.IsNullOrEmpty(text) ? fallback : text;
    }

    /// <summary>Throws unless the file holds one JSON object of the owner's account.</summary>
    internal static void VerifyAccountExport(string path, string owner)
    {
        using (var reader = new JsonTextReader(File.OpenText(path)))
        {
            var data = JToken.ReadFrom(reader) as JObject;
            if (data == null || reader.Read() || (string)(data["accountId"] ?? data.SelectToken("account.id")) != owner) throw new InvalidDataException("导出的文件不属于当前账号。");
        }
    }
}
