using System; using System.Collections.Generic; using System.Collections.Specialized; using System.Diagnostics; using System.Globalization; using System.Linq; using System.Net.Http; using System.Runtime.CompilerServices; using System.Security.Cryptography; using System.Text; using System.Threading; using System.Threading.Tasks; using System.Web; using System.Windows; using System.Windows.Controls; using System.Windows.Data; using System.Windows.Input; using System.Windows.Markup; using System.Windows.Media; using System.Windows.Media.Animation; using System.Windows.Shapes; using System.Windows.Threading; using Newtonsoft.Json; using Newtonsoft.Json.Linq; namespace PelnoFen { internal sealed partial class Chat {
    private long railVersion=-1;
    private readonly Service api=new Service();
    private JObject remote=new JObject();
    private JArray catalog=new JArray();
    private JArray projects=new JArray();
    private string profile="guest", address="", systemPrompt="";
    private readonly DispatcherTimer saveTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(350)};
    private bool railTargetOpen=true;
    private string returnQuery="";
    private Action<string> openSubscriptionPayment=url=>Process.Start(url);
    private Chat(){
        using(var stream=typeof(Chat).Assembly.GetManifestResourceStream("Window.xaml"))
            win=(Window)XamlReader.Load(stream);
        ObserveWindowsTheme();
        // Only a well-formed GUID is accepted as the last owner; a missing or malformed value
        // falls back to the "guest" profile.
        string remembered=(string)LocalState.Read("last-owner")["id"], lastOwner=Guid.TryParse(remembered, out var guid)?guid.ToString():"guest";
        LoadProfile(lastOwner);
        Click("NewChat", ()=>New());
        Click("Send",async()=>{if(Busy)return; if(active.Value<long?>("busyUntil")>0){MessageBox.Show("上次回复已停止，正在记录已生成内容。");return;} if(string.IsNullOrWhiteSpace(Input.Text)&&active["file"]==null)return; active["draft"]="";
            int direct=Math.Max(0,active.Value<int>("editedAt"));
            if(direct>0)active["editedAt"]=0;
            // Sending after editing an earlier message forks the conversation at that index. The
            // exception is an edit of the very last message when it was stopped; that one is
            // resent in place.
            if(direct>0&&direct<Messages.Count&&!(direct==Messages.Count-1&&(string)((JObject)Messages[direct])["status"]=="stopped")) Fork(direct);
            var prompt=(Input.Text??"").Trim().Length==0&&active["file"]!=null?"请分析这个文件。":Input.Text;
            // sendAt is captured right after the user message is appended. The reply later
            // overwrites the messages entry at that index, so any insert before Finish would shift
            // it.
            Messages.Add(new JObject{["role"]="user",["text"]=prompt,["stamp"]=Stamp(),["file"]=active["file"]});active.Remove("file");Input.Text="";Note("正在回复…");Render();var sendAt=Messages.Count;MarkBusy();var owner=api.Owner;Save();
            // The owner is captured before Refresh because Refresh may switch accounts and reload
            // the profile. A reply must never go out under a different account than the one the
            // message was written in.
            await Refresh(); if(api.Owner!=owner){ Note("账号已更换，本次回复未发送到新账号。"); return; }
            // The profile is fetched up to three times, waiting 500 ms and then 1000 ms between
            // tries; if all fail, nothing is sent. Sending requires an active "pro" subscription,
            // and any paidRemaining above zero lets it through. Otherwise window is max(1, free +
            // paid): with free 0 and paid 0 it is 1. The purchase flow opens only when window is 1
            // and dailyResetAt parses as yyyy-MM-dd, with 1999 as the default pack price. Every
            // other case shows the error instead.
            if(api.Owner!="") while(true){Newtonsoft.Json.Linq.JObject currentProfile;for(var attempt=0;;attempt++){try{currentProfile=await api.Profile();break;}catch{ if(attempt==2){Note("暂时无法确认账号状态，本次回复未发送。");return;} await Task.Delay(500*(attempt+1));}}ApplyAppearance(currentProfile); if(api.Owner!=owner){ Note("账号已更换，本次回复未发送到新账号。"); return;}if((string)currentProfile?["plan"]!="pro"||(string)currentProfile?["subscriptionStatus"]!="active"){Note("上月消息包额度不会沿用。请订阅继续当月 Pro。");return;}if(value(currentProfile?["paidRemaining"])>0)break; int window=Math.Max(1,value(currentProfile?["freeRemaining"])+value(currentProfile?["paidRemaining"])); DateTimeOffset reset=default(DateTimeOffset); if(window==1&&DateTimeOffset.TryParseExact((string)currentProfile?["dailyResetAt"],"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out reset)){await PaidControls.OpenRequired(api,window,reset,value(currentProfile?["packPrice"],1999),()=>OpenWallet(false),Single);} else {ShowError(new HttpRequestException(),window,reset);} return;}
            if(api.Owner!="" && profile!=api.Owner && Messages.Count>0){Note("账号已更换，本次回复未发送。");return;}
            Reveal(Input,0,32);UpdateSend();
            try{var selectedModel=Selected();if(selectedModel==null){MarkStopped("所选模型暂不可用，请换一个模型。");return;}
                double.TryParse((string)selectedModel["inputPrice"],out var inputPrice);
                double.TryParse((string)selectedModel["outputPrice"],out var outputPrice);
                if(AutomaticModel()) active["modelId"]=null;
                Save();MarkBusy("回复中",$"{(string)selectedModel["provider"]} · {(string)selectedModel["name"]}");Note("");Render();var history=Messages.OfType<JObject>().Select(m=>new JObject{["role"]=(string)m["role"],["content"]=(string)m["text"]}).ToArray();
                if(history.Length>0&&HasImage((JObject)history[history.Length-1])&&!SupportsVision(selectedModel))UseVision(history[history.Length-1]);
                // identityKey joins the session id and the history length, e.g. "abc#4", so each
                // send position gets its own key. The size limit is checked on the UTF-8 byte
                // count of the whole body, not its character count.
                var body=JsonConvert.SerializeObject(new {messages=history,system=systemPrompt,internetSearch=active.Value<bool>("internetSearch"),identityKey=active["id"]+"#"+history.Length,outputTokenFloor=8192,purgeBefore=value(state["purgeBefore"])});if(Encoding.UTF8.GetByteCount(body)>api.ChatBodyBytes) throw new ArgumentException("对话内容和历史消息超过 6MB，请删除大图或较长历史后再发送。");
                var pending=new JObject{["id"]=active["id"],["owner"]=owner,["status"]=null};var slot=(string)active["pendingSlot"];
                // If the session holds nothing beyond draft and model-selection fields, its sync
                // profile is cleared. The draft can then migrate to the new account on the next
                // send.
                if(api.Owner!=owner){if(!active.Properties().Select(p=>p.Name).Except(new[]{"files","draft","file","updatedAt","modelPolicy","modelId","originModelId","attachedModelId","modelName","internetSearch","syncProfileId","localDraftBranch","revision"}).Any())active["syncProfileId"]=null; MarkStopped("账号已更换，未发送；再发送才会迁移这个草稿。"); return;}
                // A previous pending slot is overwritten only when it is absent or failed, so a
                // slot still streaming or done is never replaced here.
                if(!string.IsNullOrEmpty(slot)&&(((JObject)state["pending"])[slot]==null||(string)((JObject)state["pending"])[slot]["status"]=="failed"))((JObject)state["pending"])[slot]=pending;active["slot"]=(((JArray)active["attemptHistory"])?.Count??0)+1;
                // Every attempt gets a fresh slot named "<sessionId>-<32 hex digits>", which is
                // saved before streaming starts.
                active["pendingSlot"]=slot=(string)active["id"]+"-"+Guid.NewGuid().ToString("N");((JObject)state["pending"])[slot]=pending;Save();
                if(api.Owner!=owner||profile!=api.Owner){Note("账号已更换，本次回复未发送。");return;}
                using(streaming=new CancellationTokenSource()){var token=streaming.Token;string text="",status="",files="",resolvedModel=(string)selectedModel["id"];long created=Environment.TickCount,activity=created,last=0;var finished=false;var firstByte=false;var interrupted=false;
                    var ticker=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
                    JObject activeJob=null;
                    // Finish runs at most once because of the finished flag, even though both the
                    // ticker and the stream completion call it. The server session is read up to
                    // three times with 400 ms and 800 ms waits between tries. A third failure
                    // marks the stream as interrupted, which stops the ticker.
                    async Task Finish(string reset=null){if(finished) return; finished=true; streaming?.Cancel();ticker.Stop();JObject current=null,rt=null;if(activeJob!=null)for(var attempt=0;;attempt++){try{current=JObject.Parse((await api.Session((string)activeJob["id"])).ToString());break;}catch{if(attempt==2){interrupted=true;break;} await Task.Delay(400*(attempt+1));}}
                        // The reply text is taken from the current pending entry first, then from
                        // the newest attemptHistory entry that has text. If the server could not
                        // be read at all, the local pending slot is used instead.
                        if(current!=null){rt=current["pending"]?["text"]==null?null:current;if(rt==null){foreach(JObject attempt in ((JArray)current["attemptHistory"]??new JArray()).OfType<JObject>().Reverse())if(attempt["pending"]?["text"]!=null){rt=attempt;break;}} var r=rt?["pending"]; if(r?["text"]!=null){text=(string)r["text"]??"";status=(string)r["status"]??"";}}else{text=(string)((JObject)((JObject)state["pending"])[slot])["text"]??text;status=(string)((JObject)((JObject)state["pending"])[slot])["status"]??status;}
                        // A cost is estimated locally only when the server reported none and the
                        // reply finished as done.
                        var cost=value(((JObject)((JObject)state["pending"])[slot])["cost"]); if(cost==0&&status=="done") cost=await UsageCost.EstimateAsync(messages:history,system:systemPrompt,reply:text,inputPrice:inputPrice,outputPrice:outputPrice,cancel:CancellationToken.None);
                        // A reply whose text looks like an error is downgraded to failed even
                        // though the stream reported done.
                        if(status=="done"&&UsageCost.ReplyIsError(text))status="failed";
                        if(history.Length>0&&HasImage((JObject)history[history.Length-1])){var visionModel=UsageCost.VisionModel(text,"");if(visionModel!="")await SaveVisionMemory((JObject)history[history.Length-1],visionModel);}
                        if(await DiscardIfPurged((string)active["id"],(long?)rt?["purgedAt"]))return;
                        // The session payload is trimmed repeatedly until it fits
                        // SessionBodyBytes, and the upload gets a 20-second timeout. Network and
                        // cancellation failures leave a retry notice rather than dropping the
                        // reply.
                        if(current!=null){byte[] saved; while(true){ saved=Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new{revision=active.Value<long>("revision"),files=files,modelPolicy="byok",modelId=DirectModelId((string)active["modelId"])??(string)active["originModelId"],originModelId=active["originModelId"],attachedModelId=active["attachedModelId"],attempt=active["slot"],updatedAt=active["updatedAt"],attemptHistory=active["attemptHistory"],reset=reset,draft="",savedAt=Stamp(),messages=active["messages"]}));if(saved.Length<=api.SessionBodyBytes)break;Trim2();} var sessionCancel=new CancellationTokenSource(TimeSpan.FromSeconds(20));try{await api.Save((string)active["id"],saved,sessionCancel.Token);}catch(Exception ex){if(api.Owner!=owner&&!active.Properties().Select(p=>p.Name).Except(new[]{"files","draft","file","updatedAt","modelPolicy","modelId","originModelId","attachedModelId","modelName","internetSearch","syncProfileId","localDraftBranch","revision"}).Any()){MarkStopped("账号已更换，原回复已停止。");return;}Note((ex is HttpRequestException||ex is TaskCanceledException||ex is OperationCanceledException)?"回复已生成，正在重试同步。":Error(ex));}finally{sessionCancel.Dispose();}}
                        // The assistant message is written only for a reply with a cost or a
                        // failed reply. Any other outcome leaves the slot at sendAt unchanged.
                        if(cost>0){var reply=new JObject{["role"]="assistant",["text"]=text,["stamp"]=Stamp()};reply["cost"]=cost;((JArray)active["messages"])[sendAt]=reply;} else if(status=="failed")((JArray)active["messages"])[sendAt]=new JObject{["role"]="assistant",["text"]=ReplyError(text),["cost"]=cost,["stamp"]=Stamp(),["stopped"]=true};
                        if(status=="done")active["error"]=null; Save(); ClearBusy(); if(streaming!=null){streaming.Dispose();streaming=null;}}
                    // The ticker polls the server session once a second. After 8000 ms with no
                    // growth in the text length it calls Finish, and it re-renders only when the
                    // streamed session is still the one on screen.
                    ticker.Tick+=async(_,__)=>{if(interrupted){ticker.Stop();return;} if(Environment.TickCount-activity>8000){_=Finish();return;} try{var rt=JObject.Parse((await api.Session((string)activeJob["id"])).ToString());var r=rt["pending"]??((JArray)rt["attemptHistory"]??new JArray()).OfType<JObject>().Reverse().Select(a=>a["pending"]).FirstOrDefault(p=>p?["text"]!=null);if(r==null)return;var next=(string)r["text"]??"";if(next.Length>last){firstByte=true;activity=Environment.TickCount;last=next.Length;if(active["id"]?.ToString()==activeJob["id"]?.ToString()){Note("");Render();}}}catch{}};
                    // The stream is retried once, after 1200 ms, on a busy error, an HTTP failure
                    // or a cancellation. The first "accepted" event records the job and starts the
                    // ticker; later ones are ignored.
                    try{for(var attempt=0;;attempt++){try{await api.Stream(body,(name,data)=>{Dispatch(()=>{if(name=="accepted"&&activeJob==null){activeJob=data as JObject;ticker.Start();}
                        if(!finished) if(name=="files"){ if(data is JArray items && items.Count>0){files=data.ToString(Formatting.None);Note("正在读取附件内容…");} }
                        else if(name=="token"&&data is JArray tokens){text+=string.Concat(tokens.Values<string>());if(firstByte){firstByte=false;}if(active["id"]?.ToString()==activeJob?["id"].ToString()){Note("");Render();}} else if(name=="reset")text="";
                        else if(name=="status") status=data.ToString();
                        else if(name=="error" && !(data is JObject)) status="error";
                        else if(data is JObject raw){ string am=null; var m=raw["model"]; if(m!=null) resolvedModel=m.ToString(); double.TryParse(raw["inputPrice"]?.ToString(),out inputPrice); double.TryParse(raw["outputPrice"]?.ToString(),out outputPrice); ((JObject)((JObject)state["pending"])[slot])["cost"]=raw["cost"]; var reason=(string)raw["reason"]; if(status=="error"){if(active["originModelId"]==null)active["originModelId"]=active["modelId"];if(!string.IsNullOrEmpty((string)active["originModelId"])&&raw["resolvedModel"]!=null)active["attachedModelId"]=am=raw["resolvedModel"].ToString();var code=(string)raw["code"]??"";var balance=raw["balance"]?.ToString();var fallback=!string.IsNullOrEmpty((string)active["originModelId"])&&(reason=="model_unavailable"||reason=="image_unsupported"||UsageCost.ReplyIsError(text)&&balance!="no_credit"&&code!="billing_limit_exceeded"&&code!="quota_exceeded");if(!string.IsNullOrEmpty(am)&&fallback){resolvedModel=am;status="";}else{MarkStopped(reason=="api_key"?"你的 API key 不可用，请检查密钥或余额。":Catalog.With(text,new JObject{["message"]=raw["message"],["code"]=raw["code"],["type"]=raw["type"],["errorKind"]=raw["errorKind"],["upstreamStatus"]=raw["upstreamStatus"],["reason"]=raw["reason"]}));return;}} if(status=="done"){active["modelId"]=null;active["attachedModelId"]=null;active["originModelId"]=resolvedModel;} }});});if(!finished&&string.IsNullOrEmpty(status)) status="done";break;}
                        catch(Exception ex) when(attempt<1&&(type(ex)?.EndsWith("busy")==true||ex is HttpRequestException||ex is OperationCanceledException)){await Task.Delay(1200,token);}}
                    // A cancelled token rethrows before any dialog opens, so a user stop never
                    // brings up the wallet or the payment flow. The quota window here uses the
                    // same rule as the pre-send check: max(1, buyable + free).
                    Dispatch(()=>_=Finish());}catch(Exception ex){var stopped=ex is OperationCanceledException||token.IsCancellationRequested;var phone=System.Text.RegularExpressions.Regex.Match(ex.Message,"\"currentPhone\"\\s*:\\s*\"(\\+234[0-9]{10})\"");if(phone.Success){token.ThrowIfCancellationRequested();Dispatch(()=>{MarkStopped("换机确认已过期，请查看验证码后重试。");Note("");Render();OpenDesk("我的钱包");win.Dispatcher.BeginInvoke(new Action(()=>EnterDevicePhone(phone.Groups[1].Value)),DispatcherPriority.Loaded);});return;}var code=(ex as Service.RequestException)?.Code;if(!stopped&&(code=="billing_limit_exceeded"||code=="quota_exceeded")){token.ThrowIfCancellationRequested();var window=Math.Max(1,value(ex.Data["buyable"])+value(ex.Data["free"]));DateTimeOffset reset=default(DateTimeOffset);Dispatch(()=>{Note("");Render();CloseDesk();if(window==1&&DateTimeOffset.TryParseExact((string)ex.Data["dailyResetAt"],"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out reset))_=PaidControls.OpenRequired(api,window,reset,value(ex.Data["packPrice"],1999),()=>OpenWallet(),Single);else ShowError(ex,window,reset);});return;}
                    if(!stopped&&code=="insufficient_balance"){token.ThrowIfCancellationRequested();Dispatch(()=>{MarkStopped("钱包余额不足。充值不用重新发送；请打开钱包充值后再发送本次内容。");Note("");Render();});return;}
                    token.ThrowIfCancellationRequested();
                    Dispatch(()=>_=Finish());}
                }}
            catch(Exception ex){Note(!(ex is HttpRequestException)?ex.GetBaseException().Message:"回复可能已被接收，当前网络暂时不可用。");} finally{if(streaming!=null){streaming.Dispose();streaming=null;}}});
        Click("RailWallet",()=>{if(!Busy&&api.Owner!="")OpenWallet();});Click("LibraryNav",()=>OpenDesk("资料与项目"));Click("ScheduleNav",()=>OpenDesk("定时提醒"));Click("SettingsNav",()=>OpenDesk("设置"));
        Click("Dictate",Dictate);Click("WorkRecords",OpenWorkRecords);Click("Picker",Choose);Click("Attach",Attachment);Click("RemoveAttachment",()=>{active.Remove("file");Note("");Save();Render();});Click("Account",Account);Click("More",Menu);
        var readingArea=Get<ScrollViewer>("Scroll");Click("JumpLatest",JumpToLatest);readingArea.ScrollChanged+=ReaderScrolled;
        Click("RetrySave",async()=>{if(!retryBody.SequenceEqual(await api.Draft(retryBody))) Note(retryMessage); JObject survey;try{survey=await api.SurveyClear();}catch{return;}if((string)survey?["state"]!="safe"||(string)survey?["id"]!=retryKey){Note((string)survey?["state"]=="conflict"?"同一账号出现同名旧项目记录，已暂停自动发布；请联系支持处理。":"仍有收起对话等待保存；请确认本机已登录同一账号后重试。");return;}try{await api.Restore(retryKey);}catch(ArgumentException){}catch{return;}try{var ws=await api.Workspace();Merge(ws);Note("安全清理已保存。");Render();}catch{}});Click("Toggle",()=>Rail(!railTargetOpen,true));
        Get<ListBox>("History").SelectionChanged+=(_,__)=>{if(!selecting&&Get<ListBox>("History").SelectedItem is Row row&&SearchQuery=="")Open(row.Thread);};
        BindHistorySearch();Get<TextBox>("Find").TextChanged+=(_,__)=>History();Get<TextBox>("Find").ToolTip="搜索历史对话";
        win.AllowDrop=true;win.PreviewDragOver+=(_,e)=>{if(!e.Data.GetDataPresent(DataFormats.FileDrop))return;e.Effects=Busy|DeskVisible?DragDropEffects.None:DragDropEffects.Copy;e.Handled=true;};
        win.PreviewDrop+=(_,e)=>{if(!e.Data.GetDataPresent(DataFormats.FileDrop))return;e.Handled=true;if(Busy||DeskVisible)return;var paths=e.Data.GetData(DataFormats.FileDrop) as string[];if(paths!=null&&paths.Length>0)AttachPaths(paths);};
        Input.TextChanged+=(_,__)=>{if(!selecting){active["draft"]=Input.Text; UpdateSend(); Later();}};
        var composing=false;
        TextCompositionManager.AddPreviewTextInputStartHandler(Input, (_,e)=>composing=true);
        TextCompositionManager.AddPreviewTextInputHandler(Input, (_,e)=>composing=false);
        Input.LostKeyboardFocus+=(_,__)=>composing=false;
        // Enter sends only without Shift, outside an IME composition and with no text selected.
        // Shift+Enter and confirming a composition still insert text.
        Input.PreviewKeyDown+=(_,e)=>{if(e.Key==Key.Enter && (Keyboard.Modifiers&ModifierKeys.Shift)==0 && !composing && Input.SelectionLength==0){e.Handled=true; Get<Button>("Send").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));}};
        win.PreviewKeyDown+=(_,e)=>{if(e.Key==Key.Escape&&DeskVisible){e.Handled=true;CloseDesk();Input.Focus();return;}if(Keyboard.Modifiers!=ModifierKeys.Control)return;switch(e.Key){case Key.N:if(Busy)return;New();break;case Key.K:Rail(true,false);Get<TextBox>("Find").Focus();break;case Key.M:if(Busy||DeskVisible)return;e.Handled=true;Choose();return;case Key.B:if(Busy||api.Owner=="")return;e.Handled=true;OpenWallet();return;case Key.L:return;default:return;}e.Handled=true;};
        // A pending debounced save is flushed when the window loses focus or is minimized, so the
        // draft is written before the app goes idle.
        win.Deactivated+=(_,__)=>{if(saveTimer.IsEnabled)Save();}; win.StateChanged+=(_,__)=>{if(win.WindowState==WindowState.Minimized&&saveTimer.IsEnabled)Save();}; saveTimer.Tick+=(_,__)=>{saveTimer.Stop();Save();};
        win.Closing+=(_,__)=>{if(streaming!=null)streaming.Cancel();Save();};
        // At 820 px or less the rail collapses; widening past that reopens it. The handler acts
        // only when the threshold is actually crossed.
        var narrow=false; win.SizeChanged+=(_,__)=>{if(loading)return;bool nextNarrow=win.ActualWidth<=820; if(nextNarrow!=narrow){narrow=nextNarrow;if(narrow) Rail(false);else{railTargetOpen=true;Rail(true);};Render();}};
        win.Loaded+=async (_,__)=>{if(loading||DeskVisible||Busy)return;Rail(win.ActualWidth>820);Input.Focus();await Refresh();};
    }
    private bool Busy=>loading||streaming!=null;
    private void Click(string name, Action act){Get<Button>(name).Click+=(_,__)=>act();}
    private static void Reveal(FrameworkElement element, double x, double y){
        // Animation is skipped when client-area animation is turned off or high contrast is on.
        if(!SystemParameters.ClientAreaAnimation||SystemParameters.HighContrast)return;
        var shift=new TranslateTransform();element.RenderTransform=shift;var duration=TimeSpan.FromMilliseconds(180);var ease=new CubicEase{EasingMode=EasingMode.EaseOut};
        if(x!=0)shift.BeginAnimation(TranslateTransform.XProperty,new DoubleAnimation(x,0,duration){EasingFunction=ease,FillBehavior=FillBehavior.Stop});
        if(y!=0)shift.BeginAnimation(TranslateTransform.YProperty,new DoubleAnimation(y,0,duration){EasingFunction=ease,FillBehavior=FillBehavior.Stop});
        element.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(0.65,1,duration){FillBehavior=FillBehavior.Stop});
    }
    private void Rail(bool show, bool animate=false){
        // 244 is the full rail width; a closed rail has width 0.
        var nav=Get<Border>("Nav");var column=Get<ColumnDefinition>("Rail");var from=column.ActualWidth;var to=show?244:0;
        // Any running MaxWidth animation is removed first, so a new toggle starts from the current
        // width instead of fighting the old animation.
        railTargetOpen=show;column.BeginAnimation(ColumnDefinition.MaxWidthProperty,null);
        if(!animate||!SystemParameters.ClientAreaAnimation||SystemParameters.HighContrast){column.MaxWidth=244;column.Width=new GridLength(to);nav.Visibility=show?Visibility.Visible:Visibility.Collapsed;return;}
        nav.Visibility=Visibility.Visible;nav.ClipToBounds=true;column.Width=new GridLength(244);column.MaxWidth=to;
        var slide=new DoubleAnimation(from,to,TimeSpan.FromMilliseconds(show?200:160)){EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut},FillBehavior=FillBehavior.Stop};
        // The rail collapses only if it is still meant to be closed. A reopen during the slide
        // must not end up with a hidden rail.
        slide.Completed+=(_,__)=>{if(!railTargetOpen&&!show){column.Width=new GridLength(0);nav.Visibility=Visibility.Collapsed;}};
        column.BeginAnimation(ColumnDefinition.MaxWidthProperty,slide);
    }
    /// <summary>
    /// Restarting the timer debounces saves to 350 ms after the last keystroke.
    /// </summary>
    private void Later(){saveTimer.Stop();saveTimer.Start();}
    private void Save(){
        saveTimer.Stop();
        // A blank conversation (no draft, no messages, no file) is never added to the session
        // list.
        if(active!=null&&Service.Find(Sessions,(string)active["id"])==null&&(!string.IsNullOrEmpty((string)active["draft"])||Messages.Count>0||active["file"]!=null))Sessions.Add(active);
        state["activeId"]=active==null?"":(string)active["id"];
        LocalState.Write(profile+".json",state);
    }
    private void LoadProfile(string id){
        CloseDesk();projects=new JArray();ClearSearchReturn();Get<TextBox>("Find").Clear();profile=id;state=LocalState.Read(id+".json");
        if(id=="guest")UpgradeGuestDrafts(state);
        if(state["sessions"]==null)state["sessions"]=new JArray();
        if(state["stars"]==null)state["stars"]=new JArray();
        if(state["pending"]==null)state["pending"]=new JObject();
        // Messages still marked streaming from a previous run cannot resume, so they are marked
        // stopped with a note that they can be regenerated.
        foreach(var message in Sessions.OfType<JObject>().SelectMany(t=>(t["messages"] as JArray??new JArray()).OfType<JObject>()).Where(m=>(string)m["status"]=="streaming")){message["status"]="stopped";message["error"]="上次生成已中断，可从此处重新生成。";}
        active=Service.Find(Sessions,(string)state["activeId"])??Blank();
        ApplyAppearance();
    }
    private void Note(string s){var notice=Get<TextBlock>("Notice");notice.Text=s;notice.Visibility=string.IsNullOrEmpty(s)?Visibility.Collapsed:Visibility.Visible;}
    private static string Error(Exception e)=>!(e is HttpRequestException)?e.GetBaseException().Message:"暂时连不上服务，请检查网络后重试。";
    private void Open(JObject thread){if(Busy)return;CloseDesk();ClearSearchReturn();Save();active=thread;Note("");Render();}
    private void New(){if(Busy)return;CloseDesk();ClearSearchReturn();Save();active=Blank();Note("");Render();Input.Focus();}
    private IEnumerable<JObject> Ready(){return from m in catalog.OfType<JObject>() where (bool?)m.Value<bool?>("ready")==true && ((bool?)m.Value<bool?>("legacy"))!=true && (!(m["capabilities"] is JArray caps)||caps.Values<string>().Contains("chat")) select m;}

    private static bool AutomaticFunding(string value)=>value=="byok"||value=="platform"||value=="mock";
    private bool UsesMemberModels()=>api.Owner!="" && catalog.OfType<JObject>().Any(m=>(string)m["funding"]=="platform");
    private bool MemberModelsUnavailable()=>UsesMemberModels()&& !Ready().Any(m=>(string)m["funding"]=="platform");
    private bool AutomaticModel()=>string.IsNullOrEmpty((string)active["modelId"])||AutomaticFunding((string)active["modelPolicy"]);
    private JObject Selected(){var id=(string)active["modelId"];if(!AutomaticModel())return Ready().FirstOrDefault(m=>(string)m["id"]==id);var funding=(string)active["modelPolicy"];var member=UsesMemberModels();
        // Among eligible models, starred ones come first, then the previously chosen id; with none
        // eligible the result is null.
        return Ready().Where(m=>(!NeedsVision()||SupportsVision(m))&&(!member||(string)m["funding"]=="platform")&&(!AutomaticFunding(funding)||(string)m["funding"]==funding)).OrderByDescending(m=>Stars.Values<string>().Contains((string)m["id"])).ThenByDescending(m=>(string)m["id"]==id).FirstOrDefault();}
    /// <summary>
    /// When the id does not match exactly, a model whose id ends in ":" + actual is accepted. A
    /// guess is made only when exactly one model matches.
    /// </summary>
    private JObject ReplyDefinition(string actual, string requested){var model=Service.Find(catalog,actual);if(model!=null||string.IsNullOrEmpty(actual))return model;model=Service.Find(catalog,requested);if(model!=null&&requested.EndsWith(":"+actual,StringComparison.Ordinal))return model;var matches=catalog.OfType<JObject>().Where(m=>((string)m["id"]??"").EndsWith(":"+actual,StringComparison.Ordinal)).Take(2).ToArray();return matches.Length==1?matches[0]:null;}

    private void Merge(JObject ws){ if(ws!=null&&profile==api.Owner)KeepAppearance(ws["accountAppearance"] as JObject); projects=(ws==null||profile!=api.Owner)?new JArray():ws["projects"] as JArray??new JArray();remote=new JObject();
        var rows=ws==null?null:ws["sessions"] as JArray; var pending=(JObject)state["pending"]; var next=new JArray(); var chosen=(string)active["id"];
        // Purged server rows drop their local pending entry and conflict copy. Rows with a local
        // pending entry are skipped because the local copy wins. A surviving local draft and
        // attachment carry over onto rows that are not deleted.
        if(rows!=null)foreach(JObject r in rows){var id=(string)r["id"];remote[id]=r.DeepClone();if(r.Value<long?>("purgedAt")>0){pending.Remove(id);if(state["conflictCopies"] is JObject)((JObject)state["conflictCopies"]).Remove(id);next.Add(r.DeepClone());continue;}if(pending.Property(id)!=null)continue;var row=(JObject)r.DeepClone();var previous=Service.Find(Sessions,id);if(previous!=null&&(r.Value<long?>("deletedAt")??0)==0){if(!string.IsNullOrEmpty((string)previous["draft"]))row["draft"]=previous["draft"];if(previous["file"]!=null)row["file"]=previous["file"].DeepClone();}next.Add(row);}
        // A local session is kept when it is pending, or when it is unknown to the server and
        // either empty or a local draft branch. A session the server deleted or no longer has is
        // dropped, but its unsent draft or attachment is rescued into a new "recovered draft"
        // session. That new session becomes active if the lost one was active.
        foreach(JObject s in Sessions){var id=(string)s["id"];var winner=remote[id] as JObject;if(winner!=null&&winner.Value<long?>("purgedAt")>0)continue;if(pending.Property(id)!=null||(winner==null&&(((JArray)s["messages"]).Count==0||s.Value<bool?>("localDraftBranch")==true))){next.Add(s.DeepClone());continue;}if(winner!=null&&(winner.Value<long?>("deletedAt")??0)==0)continue;if((s.Value<long?>("deletedAt")??0)==0&&(!string.IsNullOrEmpty((string)s["draft"])||s["file"]!=null)){var branch=Blank();branch["title"]="恢复的草稿";branch["draft"]=s["draft"];if(s["file"]!=null)branch["file"]=s["file"].DeepClone();next.Add(branch);if(chosen==id)chosen=(string)branch["id"];}}
        // A purged session is never left active; a blank one replaces it.
        state["sessions"]=next;active=Service.Find(next,chosen)??Blank(); if(active.Value<long?>("purgedAt")>0) active=Blank(); Save();
    }
    private async Task Refresh(){
        // Bumping updateToken and waiting for pending local writes comes first, so a profile
        // switch cannot race a write still in flight.
        ++updateToken;LocalState.WaitForWrite();
        // An identity change reloads the local profile and clears the model catalog and remote
        // rows from the old account.
        try{var owner=await api.Identity();if(api.Owner!=owner){api.SetOwner(owner);LoadProfile(owner);catalog=new JArray();remote=new JObject();Render();_=Address();}}catch{}
        try{var appearanceFetch=api.Owner!="";var ws=await api.Workspace();if(appearanceFetch){var accountProfile=await api.Profile();ApplyAppearance(accountProfile);ws["accountAppearance"]=accountProfile["accountAppearance"]??new JObject();}Merge(ws);}catch(Exception e){Note(Error(e));return;}
        // A failed catalog fetch is reported only when the conversation has an explicit model
        // chosen.
        try{catalog=await api.Models();}catch(Exception e){if(!string.IsNullOrEmpty((string)active["modelId"]))Note(Error(e));}
        UpdateCost();
    }
}}
