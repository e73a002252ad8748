/*
 * Fetches a shared document named by the token in a share link and shows it read-only, re-reading
 * it while the window is active. The constructor takes the token from the link, builds the HTTP
 * client and the status panel, and wires the window events. Activation starts Read, deactivation
 * calls Cancel, and the timer re-reads one minute after each successful load. Read posts the token
 * without a login, then retries with a stored session on 401, and ends in either Message or
 * ShowReport. The pending source is shared state: only the Read that still owns it may change the
 * UI.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PelnoFen
{
    internal sealed class SharedResultWindow : Window
    {
        /// <summary>
        /// Message restores this title, and ShowReport uses it as the suffix after the document
        /// name.
        /// </summary>
        private const string DefaultTitle = "分享的成果";
        private readonly HttpClient http;
        private readonly string token;
        private readonly StackPanel notice = new StackPanel();
        private readonly TextBlock status = new TextBlock { FontSize = 17, TextWrapping = TextWrapping.Wrap };
        private readonly Button retry = new Button { Content = "重新读取", Margin = new Thickness(0, 14, 0, 0), Padding = new Thickness(12, 5, 12, 5), HorizontalAlignment = HorizontalAlignment.Left };
        private readonly Grid page = new Grid { MaxWidth = 840 };
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        /// <summary>
        /// Non-null only while a Read is in flight; each Read compares it with its own source after
        /// every await to tell whether it has been superseded.
        /// </summary>
        private System.Threading.CancellationTokenSource pending;
        private RichTextBox reader;
        /// <summary>
        /// Let ShowReport skip rebuilding when a timed refresh returns the same name and text;
        /// Message clears them, so the next result always rebuilds.
        /// </summary>
        private string renderedName, renderedText;
        /// <summary>
        /// Scroll position carried from a removed view to the next one; it is reset to 0 when the
        /// share is not found.
        /// </summary>
        private double offset;
        /// <summary>
        /// Set on close so that later activation or timer calls to Read return at once.
        /// </summary>
        private bool closed;

        internal static bool IsShare(string input)
        {
            // Only checks the prefix; the constructor checks the full form, including the '#' and
            // the token length.
            return input != null && input.StartsWith("yonder-works://shared-result", StringComparison.Ordinal);
        }

        internal SharedResultWindow(string address)
        {
            const string scheme = "yonder-works://shared-result#";
            // The address must be exactly the prefix plus 43 characters; otherwise token stays
            // null, the window shows the incomplete-link message, and Read never sends anything.
            if (address.StartsWith(scheme, StringComparison.Ordinal) && address.Length == scheme.Length + 43) {
                string candidate = address.Substring(scheme.Length);
                // Anchored with \A and \z, so all 43 characters must be letters, digits, '_' or
                // '-'; a single '+' or '=' leaves token null.
                if (Regex.IsMatch(candidate, @"\A[A-Za-z0-9_-]{43}\z")) {
                    token = candidate;
                }
            }
            // This is a static setting that applies to the whole process, not just this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // With cookies off, the session cookie is sent only when RequestDocument adds it
            // itself; with redirects off, a 3xx reply fails EnsureSuccessStatusCode and shows the
            // retry message.
            var handler = new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false };
            http = new HttpClient(handler) {
                BaseAddress = new Uri("https://results.example"),
                Timeout = TimeSpan.FromSeconds(15),
                MaxResponseContentBufferSize = 6010240L
            };
            http.DefaultRequestHeaders.Add("Origin", "https://results.example");
            http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            Title = DefaultTitle;
            Width = 780;
            Height = 690;
            MinWidth = 320;
            MinHeight = 260;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI");
            this.SetResourceReference(BackgroundProperty, "CanvasBrush");
            this.SetResourceReference(ForegroundProperty, "InkBrush");
            AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
            notice.Children.Add(status);
            notice.Children.Add(retry);
            page.Children.Add(notice);
            Content = new Border { Padding = new Thickness(24, 18, 24, 18), Child = page };
            Message(token == null ? "分享链接不完整。请向发送者索取完整链接。" : "正在读取…", false);
            retry.Click += async (s, e) => await Read();
            // Deferred to Loaded priority; repeated activations start no second request because
            // Read returns while one is pending.
            Activated += (s, e) => Dispatcher.BeginInvoke(new Action(async () => await Read()), DispatcherPriority.Loaded);
            // Leaving the window cancels the request and stops the timer, and replaces the
            // document with the loading text after saving its scroll offset; the next activation
            // reads again.
            Deactivated += (s, e) => {
                Cancel();
                if (token != null) {
                    Message("正在读取…", false);
                }
            };
            // Read stops the timer and restarts it only after a successful ShowReport, so
            // refreshes come one minute after each success.
            timer.Tick += async (s, e) => await Read();
            PreviewKeyDown += (s, e) => {
                if (e.Key == Key.Escape) {
                    e.Handled = true;
                    Close();
                }
            };
            Closed += (s, e) => { closed = true; Cancel(); http.Dispose(); };
        }

        /// <summary>
        /// Clears pending before cancelling, so the cancelled Read neither shows a message nor
        /// clears a newer pending; Read's finally disposes the source.
        /// </summary>
        private void Cancel()
        {
            timer.Stop();
            var current = pending;
            pending = null;
            if (current != null) {
                current.Cancel();
            }
        }

        /// <summary>
        /// mayRetry controls the retry button. Clearing the rendered name and text forces the next
        /// ShowReport to rebuild.
        /// </summary>
        private void Message(string text, bool mayRetry)
        {
            if (reader != null) {
                offset = reader.VerticalOffset;
                page.Children.Remove(reader);
                reader = null;
            }
            renderedName = renderedText = null;
            Title = DefaultTitle;
            status.Text = text;
            retry.Visibility = mayRetry ? Visibility.Visible : Visibility.Collapsed;
            notice.Visibility = Visibility.Visible;
        }

        private void ShowReport(string name, string content)
        {
            // A refresh with identical content leaves the view and its scroll position untouched.
            if (reader != null && name == renderedName && content == renderedText) {
                return;
            }
            if (reader != null) {
                // The old view's scroll position is kept for the new view, as Message does.
                offset = reader.VerticalOffset;
                page.Children.Remove(reader);
            }
            // A name ending in ".md", in any case, is rendered through Reading.Document; any other
            // name is shown as a single plain paragraph.
            System.Windows.Documents.FlowDocument document = name.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
                ? Reading.Document(content, null, null)
                : new System.Windows.Documents.FlowDocument(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(content))) {
                    PagePadding = new Thickness(0),
                    FontSize = 16,
                    LineHeight = 26
                };
            var view = new RichTextBox {
                Document = document,
                IsReadOnly = true,
                IsDocumentEnabled = true,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                IsUndoEnabled = false,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            view.SetResourceReference(ForegroundProperty, "InkBrush");
            AutomationProperties.SetName(view, name);
            notice.Visibility = Visibility.Collapsed;
            Title = name + " · " + DefaultTitle;
            reader = view;
            renderedName = name;
            renderedText = content;
            // Restores the saved offset once the view loads, unless another view has replaced it
            // by then.
            view.Loaded += (s, e) => { if (reader == view) { view.ScrollToVerticalOffset(offset); } };
            page.Children.Add(view);
            Reading.LayoutTables(view);
        }

        /// <summary>
        /// Posts {"token": token} as JSON. If the authenticated mode finds no stored session, it
        /// returns a local 401 without sending anything. The caller disposes the response.
        /// </summary>
        private async System.Threading.Tasks.Task<HttpResponseMessage> RequestDocument(bool authenticated, System.Threading.CancellationToken cancellation)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, "/shared-result")) {
                if (authenticated) {
                    var session = (string)LocalState.Read("login")["session"];
                    if (string.IsNullOrEmpty(session)) {
                        return new HttpResponseMessage(HttpStatusCode.Unauthorized);
                    }
                    // Added by hand because the handler's cookie handling is off.
                    request.Headers.Add("Cookie", new Cookie("aurora_session", session).ToString());
                }
                request.Content = new StringContent(new JObject { { "token", token } }.ToString(), Encoding.UTF8, "application/json");
                return await http.SendAsync(request, cancellation);
            }
        }

        private async System.Threading.Tasks.Task Read()
        {
            // Returns when there is no token, the window is closed or inactive, or a request is
            // already pending.
            if (token == null || closed || !IsActive || pending != null) {
                return;
            }
            timer.Stop();
            var current = new System.Threading.CancellationTokenSource();
            pending = current;
            // On a refresh the current document stays visible; the loading text appears only when
            // nothing is shown.
            if (reader == null) {
                Message("正在读取…", false);
            }
            try {
                using (var first = await RequestDocument(false, current.Token)) {
                    // The login retry runs only after an anonymous 401 while this Read still owns
                    // pending. For example, anonymous 401 then 200 shows the document, while 401
                    // with no stored session shows the login prompt.
                    using (var response = first.StatusCode != HttpStatusCode.Unauthorized || pending != current ? null : await RequestDocument(true, current.Token)) {
                        HttpResponseMessage selected = response ?? first;
                        if (pending != current) {
                            return;
                        }
                        if (selected.StatusCode == HttpStatusCode.Unauthorized) {
                            Message("请先在 Yonder Works 登录，再回到这里重新读取。", true);
                            return;
                        }
                        if (selected.StatusCode == HttpStatusCode.NotFound) {
                            Message("这份分享已失效或不存在。", false);
                            // Resetting the offset makes a later successful read start at the top.
                            offset = 0;
                            return;
                        }
                        // Any other non-success status throws and ends in the catch's retry
                        // message.
                        selected.EnsureSuccessStatusCode();
                        var data = JObject.Parse(await selected.Content.ReadAsStringAsync());
                        if (pending != current) {
                            return;
                        }
                        // Both fields must be JSON strings. A missing or non-string field, or
                        // unparsable JSON, ends in the generic error.
                        if (data["name"] == null || data["name"].Type != JTokenType.String || data["content"] == null || data["content"].Type != JTokenType.String) {
                            throw new FormatException();
                        }
                        ShowReport((string)data["name"], (string)data["content"]);
                        timer.Start();
                    }
                }
            } catch (Exception) {
                // Cancellation and the 15-second timeout also land here; a superseded Read no
                // longer owns pending, so it stays silent.
                if (pending == current) {
                    Message("暂时无法读取。请检查网络后重试。", true);
                }
            } finally {
                // Clears only its own slot, since a newer Read may have taken it after Cancel.
                if (pending == current) {
                    pending = null;
                }
                // Runs on every path, including after Cancel has cancelled this source.
                current.Dispose();
            }
        }
    }
}
