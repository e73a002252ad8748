/*
 * DesktopPage.Load shows either the list of saved conversations in the current project, when
 * snapshot is null, or the messages of one saved conversation. The generation value is captured
 * before the request. After the await, the result is dropped if the page is no longer current or
 * the generation has changed, which stops a stale load from drawing over newer content. Errors
 * raised while parsing are caught and shown with a retry command.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelnoFen {
internal sealed partial class Chat {
        private sealed partial class DesktopPage {
            internal async void Load(JObject snapshot) {
                Reset();
                int expected = generation;
                // The back command goes to the project browser from the list, or back to the list
                // from a single conversation.
                Command(snapshot == null ? "返回项目" : "返回已保存的对话", delegate { if (snapshot == null) Browse(); else Load(null); });
                Group(snapshot == null ? "项目中已保存的对话" : (string)snapshot["title"]);
                status.Text = "正在读取…";
                try {
                    string projectId = WorkParam(project, "id");
                    string endpoint = "/api/project-conversations" + query
                        + (snapshot == null ? "&projectId=" + projectId : "&id=" + WorkParam(snapshot, "id"));
                    JObject state = await chat.api.Json("GET", endpoint);
                    if (!Current || expected != generation) { return; }
                    status.Text = "";
                    if (snapshot == null) {
                        // Only conversations whose deletedAt is absent or null are listed.
                        var rows = ((JArray)state["conversations"]).OfType<JObject>().Where(t => t.Value<long?>("deletedAt") == null).ToList();
                        foreach (var item in rows) {
                            Row((string)item["title"], "已保存版本 · " + Time(item["updatedAt"]), delegate { Load(item); });
                        }
                        if (rows.Count == 0) {
                            status.Text = "项目中还没有已保存的对话。";
                        }
                    } else {
                        JObject conversation = (JObject)state["conversation"];
                        // The conversation is rejected if its id, its project or its deleted state
                        // differs from what was opened. The IOException falls into the catch below
                        // and offers a retry.
                        if ((string)conversation["id"] != (string)snapshot["id"] ||
                            (string)conversation["projectId"] != projectId || conversation.Value<long?>("deletedAt") != null) {
                            throw new IOException("记录已变化，请重新打开。");
                        }
                        foreach (var message in ((JArray)conversation.SelectToken("session.messages")).OfType<JObject>()
                                 .Where(m => m.Value<long?>("deletedAt") == null || m.Value<long>("deletedAt") == 0)) {
                            // User messages are headed "你". Other roles show their modelId, or
                            // "助手" when there is none.
                            Group((string)message["role"] == "user" ? "你" : ((string)message["modelId"] ?? "助手"));
                            body.Children.Add(new TextBox {
                                IsReadOnly = true, Text = (string)message["text"], TextWrapping = TextWrapping.Wrap,
                                Padding = new Thickness(9), BorderThickness = new Thickness(0)
                            });
                        }
                    }
                } catch (Exception ex) {
                    if (Current && expected == generation) {
                        status.Text = Chat.Error(ex);
                        // Retry reloads the same snapshot, so it repeats whichever view failed.
                        Command("重试", delegate { Load(snapshot); });
                    }
                }
            }
        }
}
}
