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
        return receivedCursor ? value : null;
    }

    internal string NormalizedEmail(string text) => (text ?? "").Trim().ToLowerInvariant();

    /// <summary>The string, or fallback when it is missing, null or empty.</summary>
    internal static string Text(JToken token, string fallback)
    {
        var text = token == null || token.Type == JTokenType.Null ? null : (string)token;
        return string.IsNullOrEmpty(text) ? fallback : text;
    }

    /// <summary>Throws unless the file is one JSON object whose top-level accountId (as in every account reply) is the owner's; read as a stream.</summary>
    internal static void VerifyAccountExport(string path, string owner)
    {
        string account = null;
        using (var reader = new JsonTextReader(File.OpenText(path)))
            if (reader.Read() && reader.TokenType == JsonToken.StartObject)
                while (reader.Read()) if (reader.Depth == 1 && reader.TokenType == JsonToken.PropertyName && (string)reader.Value == "accountId") account = reader.ReadAsString();
        if (account != owner) throw new InvalidDataException("导出的文件不属于当前账号。");
    }
}
