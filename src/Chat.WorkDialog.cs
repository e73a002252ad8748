/*
 * Drives a dialog that collects a work request (goal text, project, planning model and attached
 * files), checks it against account and size limits, and submits it. LoadOptionsAsync fetches the
 * catalog, projects and files for the owning account and fills the model and project lists.
 * Choosing a project rebuilds the file checkboxes and fetches that project's limits, which
 * submission needs. Editing the model, goal or file choice clears the consent box, so consent must
 * be given again after every change. Once a request is frozen and written to storage, later
 * submits resend that same frozen request instead of building a new one, and the busy flag keeps
 * loads and submits from overlapping.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Windows.Documents;

namespace PelnoFen
{
    internal sealed partial class Chat
    {
        private sealed partial class WorkDialog
        {
            public void RefreshSubmitState()
            {
                Newtonsoft.Json.Linq.JObject[] files = this.selectedFiles();
                Chat.WorkItem model = this.models.SelectedItem as Chat.WorkItem;
                // The cost text is the selected model's consumption field, or empty when no model
                // is selected.
                this.cost.Text = model == null ? "" : (string)model.Value["consumption"];
                // Both the count and the byte total must pass. For example, three files of 6000
                // bytes each stay under five files but total 18000, so filesWithinLimit is false.
                bool filesWithinLimit = files.Length <= 5 && files.Sum(f => (int)f["size"]) <= 16000;
                // Text set from code can exceed a TextBox's MaxLength, so the length is checked
                // here as well as being limited at input.
                bool goalTooLong = this.goal.Text.Length > this.goal.MaxLength;
                this.lengthHint.Visibility = (goalTooLong ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
                this.lengthHint.Text = (goalTooLong ? "请将工作目标缩短到 1000 字以内，原提问会保留。" : "");
                bool canSubmit;
                if (this.busy)
                {
                    canSubmit = false;
                }
                else if (this.frozen.HasValues)
                {
                    // A frozen request is resent as it stands, so the field checks below don't
                    // apply to it; only busy blocks it.
                    canSubmit = true;
                }
                else
                {
                    // Every condition must hold. The owner comparison stops submission after the
                    // account has switched, and a non-null limits means the current project's
                    // limits have arrived.
                    canSubmit = this.OwnerChat.api.Owner == this.owner && !goalTooLong && !string.IsNullOrWhiteSpace(this.goal.Text) && this.projects.SelectedItem != null && this.models.SelectedItem != null && this.limits != null && this.consent.IsChecked == true && filesWithinLimit;
                }
                this.submit.IsEnabled = canSubmit;
                // The message is only written when the files are over the limit and is not cleared
                // here; OnFileSelectionClicked clears it.
                if (!filesWithinLimit)
                {
                    this.status.Text = "最多选择 5 份资料，合计不超过 16000 字节。";
                }
            }

            public void ShowFrozenWork()
            {
                // Hides the editable fields, because the frozen request is submitted unchanged,
                // and shows its goal in the status.
                this.fields.Visibility = System.Windows.Visibility.Collapsed;
                this.submit.Content = "核对并提交原请求";
                this.release.Visibility = System.Windows.Visibility.Visible;
                this.status.Text = "已保留上次提交，仍使用同一请求编号。\n" + (string)this.frozen.SelectToken("append.goal");
                this.update();
            }

            public async Task LoadOptionsAsync()
            {
                // Returning while busy keeps a load from overlapping a submit or another load.
                if (this.busy)
                {
                    return;
                }
                this.busy = true;
                this.update();
                this.reload.Visibility = System.Windows.Visibility.Collapsed;
                this.status.Text = "正在读取项目和模型…";
                try
                {
                    try
                    {
                        // Every request carries the expected account, and the reply's accountId is
                        // compared against the owner below.
                        string accountQuery = "expectedAccountId=" + Uri.EscapeDataString(this.owner);
                        JObject catalog = await this.OwnerChat.api.Json("GET", "/api/agent/tasks?catalog=1&" + accountQuery, null, new System.Threading.CancellationToken());
                        // An account mismatch or a disabled workbench throws, and the catch below
                        // shows the message with the reload button.
                        if ((string)catalog["accountId"] != this.owner || (bool?)catalog["workbenchEnabled"] != true)
                        {
                            throw new System.IO.IOException("当前账户可查看工作记录，创建工作需要工作台权益。");
                        }
                        JObject projectList = await this.OwnerChat.api.Json("GET", "/api/projects?" + accountQuery, null, new System.Threading.CancellationToken());
                        JObject fileList = await this.OwnerChat.api.Json("GET", "/api/files?" + accountQuery, null, new System.Threading.CancellationToken());
                        // The dialog may have closed or the account may have changed during the
                        // awaits, so the lists are left untouched; the finally block still clears
                        // busy.
                        if (!this.dialog.IsVisible || this.OwnerChat.api.Owner != this.owner)
                        {
                            return;
                        }
                        // A missing or false automaticWeb counts as off; the stored value is used
                        // later by OnSubmitClicked.
                        this.automaticWeb = (bool?)catalog["automaticWeb"] == true;
                        this.metadata = (JArray)fileList["files"];
                        this.models.Items.Clear();
                        this.projects.Items.Clear();
                        foreach (JObject model in ((JArray)catalog["planningModels"]).OfType<JObject>().Where(IsReady))
                        {
                            this.models.Items.Add(new Chat.WorkItem()
                            {
                                Value = model,
                                Label = (string)model["name"]
                            });
                        }
                        foreach (JObject project in ((JArray)projectList["projects"]).OfType<JObject>().Where(IsNotDeleted))
                        {
                            this.projects.Items.Add(new Chat.WorkItem()
                            {
                                Value = project,
                                Label = (string)project["name"]
                            });
                        }
                        // The missing-project message takes priority over the missing-model one,
                        // and the status is emptied when both lists have items.
                        this.status.Text = (this.projects.Items.Count == 0 ? "请先在项目中建立工作项目。" : (this.models.Items.Count == 0 ? "请先在账户中连接可用于工作的模型。" : ""));
                        if (this.models.Items.Count == 1)
                        {
                            this.models.SelectedIndex = 0;
                        }
                        // A project whose id equals projectId is preferred; otherwise a single
                        // project is selected automatically.
                        Chat.WorkItem matchedProject = this.projects.Items.OfType<Chat.WorkItem>().FirstOrDefault(this.MatchesSelectedProject);
                        if (matchedProject != null)
                        {
                            this.projects.SelectedItem = matchedProject;
                        }
                        else if (this.projects.Items.Count == 1)
                        {
                            this.projects.SelectedIndex = 0;
                        }
                    }
                    catch (System.Exception exception)
                    {
                        this.status.Text = Chat.Error(exception);
                        this.reload.Visibility = System.Windows.Visibility.Visible;
                    }
                }
                finally
                {
                    // Runs on success, failure and early return alike, so busy is never left set.
                    this.busy = false;
                    this.update();
                }
            }

            public async void OnProjectChangedAsync(object s, System.Windows.Controls.SelectionChangedEventArgs e)
            {
                // Each selection change takes a new epoch. If project A (epoch 1) is followed by B
                // (epoch 2), A's late reply sees 1 ≠ 2 and is dropped.
                int epoch = ++this.projectEpoch;
                // Clearing limits blocks submission until this project's limits arrive.
                this.limits = null;
                this.filesPanel.Children.Clear();
                this.consent.IsChecked = false;
                this.update();
                Chat.WorkItem selectedProject = this.projects.SelectedItem as Chat.WorkItem;
                if (selectedProject == null)
                {
                    return;
                }
                try
                {
                    // A project without fileIds gets an empty array, so no files are listed.
                    JArray ids = selectedProject.Value["fileIds"] as JArray ?? new JArray();
                    List<JObject> projectFiles = this.metadata.OfType<JObject>().Where(f => ids.Any(id => (string)id == (string)f["id"])).ToList();
                    // Names are grouped case-insensitively, so "a.txt" and "A.TXT" count as a
                    // clash.
                    ILookup<string, JObject> filesByName = projectFiles.ToLookup(GetFileName, StringComparer.OrdinalIgnoreCase);
                    foreach (JObject file in projectFiles)
                    {
                        string label = (string)file["name"];
                        IEnumerable<JObject> sameName = filesByName[label];
                        bool nameClash = sameName.Count() > 1;
                        if (nameClash)
                        {
                            string fileId = (string)file["id"];
                            // The id prefix starts at up to four characters and grows until no
                            // other same-name file's id starts with it. For ids "ab12x" and
                            // "ab12y", "ab12" is shared, so the label uses "ab12x".
                            int length = Math.Min(4, fileId.Length);
                            while (length < fileId.Length && sameName.Any(other => other != file && ((string)other["id"]).StartsWith(fileId.Substring(0, length), StringComparison.Ordinal)))
                            {
                                length++;
                            }
                            // A clashing name gets its local creation time, size in bytes and the
                            // distinguishing id prefix.
                            label = string.Concat(new object[] { label, " · ", DateTimeOffset.FromUnixTimeMilliseconds((long)file["createdAt"]).ToLocalTime().ToString("yyyy-MM-dd HH:mm"), " · ", (long)file["size"], " 字节 · ", fileId.Substring(0, length) });
                        }
                        System.Windows.Controls.CheckBox checkBox = new System.Windows.Controls.CheckBox();
                        checkBox.Tag = file;
                        if (!nameClash)
                        {
                            checkBox.Content = label;
                        }
                        else
                        {
                            // A wrapping TextBlock keeps the long disambiguated label from
                            // widening the panel.
                            checkBox.Content = new System.Windows.Controls.TextBlock()
                            {
                                Text = label,
                                TextWrapping = System.Windows.TextWrapping.Wrap
                            };
                        }
                        checkBox.Margin = new System.Windows.Thickness(0, 2, 0, 2);
                        // The automation name is set explicitly because the content may be a
                        // TextBlock rather than a string.
                        System.Windows.Automation.AutomationProperties.SetName(checkBox, label);
                        checkBox.Click += this.OnFileSelectionClicked;
                        this.filesPanel.Children.Add(checkBox);
                    }
                    if (this.filesPanel.Children.Count == 0)
                    {
                        System.Windows.Controls.TextBlock emptyNotice = new System.Windows.Controls.TextBlock();
                        emptyNotice.Text = "没有可选资料";
                        this.filesPanel.Children.Add(emptyNotice);
                    }
                    JObject taskInfo = await this.OwnerChat.api.Json("GET", "/api/agent/tasks?expectedAccountId=" + Uri.EscapeDataString(this.owner) + "&projectId=" + Chat.WorkParam(selectedProject.Value, "id"), null, new System.Threading.CancellationToken());
                    // A stale epoch, a changed account or a closed dialog discards the reply.
                    if (epoch != this.projectEpoch || this.OwnerChat.api.Owner != this.owner || !this.dialog.IsVisible)
                    {
                        return;
                    }
                    this.limits = (JObject)taskInfo["agentLimits"];
                    this.update();
                }
                catch (System.Exception exception)
                {
                    // Errors from a superseded selection are silenced, so only the current
                    // project's failure is shown.
                    if (epoch == this.projectEpoch)
                    {
                        this.status.Text = Chat.Error(exception);
                        this.reload.Visibility = System.Windows.Visibility.Visible;
                    }
                }
            }

            public void OnModelSelectionChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e)
            {
                // Changing the model clears consent, since cost and limits may differ.
                this.consent.IsChecked = false;
                this.update();
            }

            public void OnGoalTextChanged(object s, System.Windows.Controls.TextChangedEventArgs e)
            {
                this.consent.IsChecked = false;
                this.update();
            }

            public void OnUpdateRequested(object s, System.Windows.RoutedEventArgs e)
            {
                this.update();
            }

            public async void OnSubmitClicked(object s, System.Windows.RoutedEventArgs e)
            {
                // Ignored while another operation runs or after the account has changed.
                if (this.busy || this.OwnerChat.api.Owner != this.owner)
                {
                    return;
                }
                this.busy = true;
                // The buttons are disabled directly so nothing can be clicked during the await.
                this.submit.IsEnabled = this.cancel.IsEnabled = this.release.IsEnabled = false;
                this.fields.IsEnabled = false;
                try
                {
                    try
                    {
                        // The request is frozen only once. A retry after a failure reuses the
                        // existing frozen object rather than re-reading the fields.
                        if (!this.frozen.HasValues)
                        {
                            JObject model = ((Chat.WorkItem)this.models.SelectedItem).Value;
                            // Web use requires automaticWeb, a model id without the "mock-"
                            // prefix, at least 2 model calls and at least 3 tool steps. With
                            // modelCalls of 1, web is false.
                            bool web = this.automaticWeb && !((string)model["id"]).StartsWith("mock-") && (int)this.limits["modelCalls"] >= 2 && (int)this.limits["toolSteps"] >= 3;
                            this.frozen = Chat.FreezeWork(this.owner, this.goal.Text.Trim(), ((Chat.WorkItem)this.projects.SelectedItem).Value, model, this.limits, this.selectedFiles(), web);
                            // The frozen request is written before the network call, so it is
                            // already kept when the submit fails.
                            LocalState.Write(this.storage, this.frozen);
                        }
                        this.status.Text = "正在提交原工作…";
                        this.result = await this.OwnerChat.SubmitFrozenWork(this.owner, this.frozen, this.storage);
                        // WPF throws when DialogResult is set on a window that is no longer shown,
                        // so visibility is checked first.
                        if (this.dialog.IsVisible)
                        {
                            this.dialog.DialogResult = true;
                        }
                    }
                    catch (System.Exception exception)
                    {
                        // The failure may come before freezing, for example in FreezeWork, and in
                        // that case there is nothing to recover.
                        if (this.frozen.HasValues)
                        {
                            this.recover();
                        }
                        this.status.Text = Chat.Error(exception) + "\n已保留本次输入。";
                    }
                }
                finally
                {
                    this.busy = false;
                    // Fields and buttons are re-enabled on every outcome; update then decides
                    // whether submit is enabled.
                    this.fields.IsEnabled = this.cancel.IsEnabled = this.release.IsEnabled = true;
                    this.update();
                }
            }

            public async void OnReloadClicked(object s, System.Windows.RoutedEventArgs e)
            {
                await this.load();
            }

            public void OnClosing(object s, System.ComponentModel.CancelEventArgs e)
            {
                // Only a submit disables the fields, so this blocks closing during an unfinished
                // submit but allows it during a load.
                if (this.busy && this.result == null && !this.fields.IsEnabled)
                {
                    e.Cancel = true;
                }
            }

            public void OnCancelClicked(object s, System.Windows.RoutedEventArgs e)
            {
                this.CloseDialog();
            }

            private static bool IsReady(Newtonsoft.Json.Linq.JObject m)
            {
                // A missing or null ready field counts as not ready.
                return (bool?)m["ready"] == true;
            }

            private static bool IsNotDeleted(Newtonsoft.Json.Linq.JObject p)
            {
                // A project is kept only when deletedAt is missing or null.
                return !p.Value<long?>("deletedAt").HasValue;
            }

            public bool MatchesSelectedProject(Chat.WorkItem p)
            {
                // The ids are compared as strings, so a project without an id matches only when
                // projectId is null too.
                return (string)p.Value["id"] == this.projectId;
            }

            private static string GetFileName(Newtonsoft.Json.Linq.JObject f)
            {
                return (string)f["name"];
            }

            public void OnFileSelectionClicked(object a, System.Windows.RoutedEventArgs b)
            {
                // Clearing the status removes any earlier file-limit message, and update shows it
                // again if the selection is still over the limit.
                this.consent.IsChecked = false;
                this.status.Text = "";
                this.update();
            }
        }
    }
}
