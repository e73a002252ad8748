/*
 * Keeps one JSON state object per account in a per-user folder, encrypted with DPAPI for the
 * current Windows user. AccountFiles lists stored accounts, Read decrypts one, and Write seals and
 * swaps it in while holding Gate, which WaitForWrite also takes so a caller can wait out a save in
 * progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelnoFen;

/// <summary>
/// 每个账户的状态以 DPAPI 加密保存在 %LOCALAPPDATA% 下，关掉应用不用重新配置。
/// </summary>
internal sealed class LocalState
{
    static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelnoFen", "NativeChat");
    internal static IEnumerable<string> AccountFiles()
    {
        if (!Directory.Exists(Folder)) yield break;
        foreach (var file in Directory.EnumerateFiles(Folder, "*.json"))
        {
            // Only names in the hyphenated 36-character GUID form count; other .json files in the
            // folder are skipped.
            if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "D", out _)) continue;
            yield return Path.GetFileName(file);
        }
    }

    internal static JObject Read(string name)
    {
        string file = Path.Combine(Folder, name);
        // A missing file yields an empty object; decryption and JSON errors are not caught here
        // and reach the caller.
        if (!File.Exists(file)) return new JObject();
        return JObject.Parse(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser)));
    }

    static readonly object Gate = new object();
    /// <summary>
    /// Returns once no write is in progress, so a profile switch never reads a half-written state.
    /// </summary>
    internal static void WaitForWrite() { lock (Gate) { } }

    internal static void Write(string name, JObject value)
    {
        lock (Gate) {
        Directory.CreateDirectory(Folder);
        // Staging in the same folder keeps the replace or move on one volume; CreateNew refuses an
        // existing name instead of overwriting it.
        string file = Path.Combine(Folder, name), staging = Path.Combine(Folder, Path.GetRandomFileName());
        byte[] sealedState = ProtectedData.Protect(Encoding.UTF8.GetBytes(value.ToString(Formatting.None)), null, DataProtectionScope.CurrentUser);
        using (var stream = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            stream.Write(sealedState, 0, sealedState.Length);
            // Flushing to disk first means the named file is never swapped for bytes still sitting
            // in a buffer.
            stream.Flush(true);
        }
        try
        {
            if (File.Exists(file)) File.Replace(staging, file, null);
            else File.Move(staging, file);
        }
        finally
        {
            // Removes the staging copy when the swap threw; after a successful swap it no longer
            // exists.
            if (File.Exists(staging)) File.Delete(staging);
        }
        }
    }
}
