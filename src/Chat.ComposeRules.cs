using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PelnoFen;

/// <summary>Draft and sync rules of the conversation that need no WPF type (compiled into the tests too).</summary>
internal sealed partial class Chat
{
    /// <summary>The draft files of a thread: `file` holds an array of them (or, in older drafts, one object).</summary>
    internal static List<JObject> DraftFiles(JObject thread) =>
        thread["file"] is JArray files ? files.OfType<JObject>().ToList() : thread["file"] is JObject file ? new List<JObject> { file } : new List<JObject>();

    /// <summary>Stores the draft files as one array under `file`; none removes the key.</summary>
    internal static void StoreDraftFiles(JObject thread, List<JObject> files)
    {
        if (files.Count == 0) thread.Remove("file");
        else thread["file"] = new JArray(files);
    }

    /// <summary>The thread as the server keeps it: a fresh copy without the fields that only live on this device.</summary>
    internal static JObject CloudThread(JObject thread)
    {
        var copy = (JObject)thread.DeepClone();
        copy.Remove("file");
        copy.Remove("localDraftBranch");
        return copy;
    }

    /// <summary>A thread that exists and is neither deleted nor purged.</summary>
    internal static bool ReadableSession(JObject thread) =>
        thread != null && (thread.Value<long?>("deletedAt") ?? 0) == 0 && (thread.Value<long?>("purgedAt") ?? 0) == 0;
}
