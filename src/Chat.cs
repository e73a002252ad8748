/*
 * Runs a chat window: the constructor loads the window from an embedded XAML resource, restores
 * the last signed-in profile (or "guest") and wires buttons, shortcuts, drag-drop, typing and
 * window events, then Loaded starts Refresh and queued launches. Per-profile data lives in the
 * `state` JObject (sessions, stars, pending), with `active` as the open thread; edits mark it
 * dirty and a debounced timer, window deactivation, minimizing or closing calls Save to write it
 * to LocalState. Refresh resolves the account identity, folds the server workspace into local
 * sessions through Merge, reloads the model catalog and re-renders. Model choice filters the
 * catalog through Ready and Selected.
 */
using System; using System.Collections.Generic; using System.Collections.Specialized; using System.Diagnostics; using System.Globalization; using System.Linq; using System.Net.Http; using System.Runtime.CompilerServices; using System.Security.Cryptography; using System.Text; using System.Threading; using System.Threading.Tasks; using System.Web; using System.Windows; using System.Windows.Controls; using System.Windows.Data; using System.Windows.Input; using System.Windows.Markup; using System.Windows.Media; using System.Windows.Media.Animation; using System.Windows.Shapes; using System.Windows.Threading; using Newtonsoft.Json; using Newtonsoft.Json.Linq; namespace PelnoFen { internal sealed partial class Chat {
    private long railVersion=-1;
    private readonly Service api=new Service();
    private JObject remote=new JObject();
    private JArray catalog=new JArray();
    private JArray projects=new JArray();
    private string profile="guest", address="", systemPrompt="";
    /// <summary>
    /// Debounce for saves: SaveLater restarts it, so Save runs 350 ms after the last change, and
    /// Tick stops the timer before saving.
    /// </summary>
    private readonly DispatcherTimer saveTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(350)};
    /// <summary>
    /// The rail state last asked for, which can differ from the screen while a slide runs; the
    /// slide's completion handler checks it.
    /// </summary>
    private bool railTargetOpen=true;
    private string returnQuery="";
    private Window win;
    private JObject state, active;
    private CancellationTokenSource streaming;
    private bool loading, selecting, launchReady;
    private RichTextBox liveBody;
    private string renderedThread, inputProfile, inputThread;
    private int launchSequence, deskRevision;
    private long updateToken;
    private ExternalTarget pendingLaunch;
    private Window waitingOn;
    private Action<string> openSubscriptionPayment=url=>Process.Start(url);
    private Chat(){
        using(var stream=typeof(Chat).Assembly.GetManifestResourceStream("Window.xaml"))
            win=(Window)XamlReader.Load(stream);
        Active=this;
        ObserveWindowsTheme();
        // A stored id is accepted only if it parses as a Guid; anything else, including a missing
        // value, falls back to the "guest" profile.
        string remembered=(string)LocalState.Read("last-owner")["id"], lastOwner=Guid.TryParse(remembered, out var guid)?guid.ToString():"guest";
        LoadProfile(lastOwner);
        Click("NewChat", ()=>New());
        // While a reply streams, the same button stops it.
        Click("Send",()=>{if(streaming!=null){streaming.Cancel();return;}_=Send(null);});
        Click("RailWallet",()=>{if(!Busy&&api.Owner!="")OpenWallet();});Click("LibraryNav",()=>OpenDesk("资料与项目"));Click("ScheduleNav",()=>OpenDesk("定时提醒"));Click("SettingsNav",()=>OpenDesk("设置"));
        Click("Dictate",Dictate);Click("WorkRecords",OpenWorkRecords);Click("Picker",Choose);Click("Attach",Attachment);Click("RemoveAttachment",()=>{active.Remove("file");Note("");Save();Render();});Click("Account",Account);Click("More",Menu);
        Click("JumpLatest",JumpToLatest);Get<ScrollViewer>("Scroll").ScrollChanged+=ReaderScrolled;
        Click("RetrySave",async()=>await Sync());Click("Toggle",()=>Rail(!railTargetOpen,true));
        // Picking a history row opens it only while `selecting` is clear and the search box is
        // empty.
        Get<ListBox>("History").SelectionChanged+=(_,__)=>{if(!selecting&&Get<ListBox>("History").SelectedItem is Row row&&SearchQuery=="")Open(row.Thread);};
        BindHistorySearch();Get<TextBox>("Find").TextChanged+=(_,__)=>History();Get<TextBox>("Find").ToolTip="搜索历史对话";
        // Accepts file drops as Copy only when nothing is loading or streaming and the desk is
        // hidden; file drags are marked handled either way.
        win.AllowDrop=true;win.PreviewDragOver+=(_,e)=>{if(!e.Data.GetDataPresent(DataFormats.FileDrop))return;e.Effects=Busy|DeskVisible?DragDropEffects.None:DragDropEffects.Copy;e.Handled=true;};
        win.PreviewDrop+=(_,e)=>{if(!e.Data.GetDataPresent(DataFormats.FileDrop))return;e.Handled=true;if(Busy||DeskVisible)return;var paths=e.Data.GetData(DataFormats.FileDrop) as string[];if(paths!=null&&paths.Length>0)AttachPaths(paths);};
        // Every keystroke stores the draft on the active thread and schedules a debounced save;
        // skipped while `selecting` is set.
        Input.TextChanged+=(_,__)=>{if(!selecting){active["draft"]=Input.Text; UpdateSend(); SaveLater();}};
        // Tracks IME composition so an Enter that commits composed text is not taken as send.
        var composing=false;
        TextCompositionManager.AddPreviewTextInputStartHandler(Input, (_,e)=>composing=true);
        TextCompositionManager.AddPreviewTextInputHandler(Input, (_,e)=>composing=false);
        Input.LostKeyboardFocus+=(_,__)=>composing=false;
        // Enter without Shift, with no selected text and no reply streaming, raises the Send
        // button's Click so it follows the same path as a mouse click.
        Input.PreviewKeyDown+=(_,e)=>{if(e.Key==Key.Enter && (Keyboard.Modifiers&ModifierKeys.Shift)==0 && !composing && Input.SelectionLength==0 && streaming==null){e.Handled=true; Get<Button>("Send").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));}};
        // Escape closes an open desk first; Ctrl+N, K, M and B run their actions unless blocked,
        // while Ctrl+L and other keys return without marking the event handled.
        win.PreviewKeyDown+=(_,e)=>{if(e.Key==Key.Escape&&DeskVisible){e.Handled=true;CloseDesk();Input.Focus();return;}if(Keyboard.Modifiers!=ModifierKeys.Control)return;switch(e.Key){case Key.N:if(Busy)return;New();break;case Key.K:Rail(true,false);Get<TextBox>("Find").Focus();break;case Key.M:if(Busy||DeskVisible)return;e.Handled=true;Choose();return;case Key.B:if(Busy||api.Owner=="")return;e.Handled=true;OpenWallet();return;case Key.L:return;default:return;}e.Handled=true;};
        win.Deactivated+=(_,__)=>{if(saveTimer.IsEnabled)Save();}; win.StateChanged+=(_,__)=>{if(win.WindowState==WindowState.Minimized&&saveTimer.IsEnabled)Save();}; saveTimer.Tick+=(_,__)=>{saveTimer.Stop();Save();};
        win.Closing+=(_,__)=>{if(streaming!=null)streaming.Cancel();Save();};
        // Acts only when the width crosses 820: going from 900 to 800 hides the rail once, and
        // shrinking further changes nothing until the width exceeds 820 again.
        var narrow=false; win.SizeChanged+=(_,__)=>{if(loading)return;bool nextNarrow=win.ActualWidth<=820; if(nextNarrow!=narrow){narrow=nextNarrow;if(narrow) Rail(false);else{railTargetOpen=true;Rail(true);};Render();}};
        // Launch handling waits until the first Refresh finishes.
        win.Loaded+=async (_,__)=>{if(loading||DeskVisible||Busy)return;Rail(win.ActualWidth>820);Render();Input.Focus();await Refresh();launchReady=true;DispatchLaunch();};
    }
    private bool Busy=>loading||streaming!=null;
    private void Click(string name, Action act){Get<Button>(name).Click+=(_,__)=>act();}
    private static void Reveal(FrameworkElement element, double x, double y){
        // Skipped when client-area animation is off or high contrast is on; otherwise the element
        // slides from (x, y) to its place and fades up from 0.65, and FillBehavior.Stop drops the
        // animated values at the end.
        if(!SystemParameters.ClientAreaAnimation||SystemParameters.HighContrast)return;
        var shift=new TranslateTransform();element.RenderTransform=shift;var duration=TimeSpan.FromMilliseconds(180);var ease=new CubicEase{EasingMode=EasingMode.EaseOut};
        if(x!=0)shift.BeginAnimation(TranslateTransform.XProperty,new DoubleAnimation(x,0,duration){EasingFunction=ease,FillBehavior=FillBehavior.Stop});
        if(y!=0)shift.BeginAnimation(TranslateTransform.YProperty,new DoubleAnimation(y,0,duration){EasingFunction=ease,FillBehavior=FillBehavior.Stop});
        element.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(0.65,1,duration){FillBehavior=FillBehavior.Stop});
    }
    private void Rail(bool show, bool animate=false){
        var nav=Get<Border>("Nav");var column=Get<ColumnDefinition>("Rail");var from=column.ActualWidth;var to=show?244:0;
        // Clearing the running MaxWidth animation lets a new toggle start from the current
        // ActualWidth.
        railTargetOpen=show;column.BeginAnimation(ColumnDefinition.MaxWidthProperty,null);
        if(!animate||!SystemParameters.ClientAreaAnimation||SystemParameters.HighContrast){column.MaxWidth=244;column.Width=new GridLength(to);nav.Visibility=show?Visibility.Visible:Visibility.Collapsed;return;}
        // The animated path pins Width at 244 and animates MaxWidth instead, clipping the content;
        // because FillBehavior.Stop is used, MaxWidth then falls back to its local value `to`.
        nav.Visibility=Visibility.Visible;nav.ClipToBounds=true;column.Width=new GridLength(244);column.MaxWidth=to;
        var slide=new DoubleAnimation(from,to,TimeSpan.FromMilliseconds(show?200:160)){EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut},FillBehavior=FillBehavior.Stop};
        // Collapses only if the rail is still meant to be closed, so reopening mid-slide keeps it
        // visible.
        slide.Completed+=(_,__)=>{if(!railTargetOpen&&!show){column.Width=new GridLength(0);nav.Visibility=Visibility.Collapsed;}};
        column.BeginAnimation(ColumnDefinition.MaxWidthProperty,slide);
    }
    private void SaveLater(){saveTimer.Stop();saveTimer.Start();}
    private void Save(){
        saveTimer.Stop();
        // A thread joins the session list on its first save and only when it has a non-empty
        // draft, any message or an attached file, so an untouched new chat is never stored.
        if(active!=null&&Service.Find(Sessions,(string)active["id"])==null&&(!string.IsNullOrEmpty((string)active["draft"])||Messages.Count>0||active["file"]!=null))Sessions.Add(active);
        state["activeId"]=active==null?"":(string)active["id"];
        LocalState.Write(profile+".json",state);
    }
    private void LoadProfile(string id){
        // Switching profiles clears the desk, projects and search before reading `<id>.json`.
        CloseDesk();projects=new JArray();ClearSearchReturn();Get<TextBox>("Find").Clear();profile=id;state=LocalState.Read(id+".json");
        if(id=="guest")UpgradeGuestDrafts(state);
        if(state["sessions"]==null)state["sessions"]=new JArray();
        if(state["stars"]==null)state["stars"]=new JArray();
        if(state["pending"]==null)state["pending"]=new JObject();
        // Messages still marked streaming from an earlier run are marked stopped, with a note that
        // generation can restart from there.
        foreach(var message in Sessions.OfType<JObject>().SelectMany(t=>(t["messages"] as JArray??new JArray()).OfType<JObject>()).Where(m=>(string)m["status"]=="streaming")){message["status"]="stopped";message["error"]="上次生成已中断，可从此处重新生成。";}
        active=Service.Find(Sessions,(string)state["activeId"])??Blank();
        ApplyAppearance();
    }
    private void Note(string s){var notice=Get<TextBlock>("Notice");notice.Text=s;notice.Visibility=string.IsNullOrEmpty(s)?Visibility.Collapsed:Visibility.Visible;}
    /// <summary>
    /// HTTP failures get a fixed connectivity message; other errors show the innermost exception's
    /// message.
    /// </summary>
    private static string Error(Exception e)=>!(e is HttpRequestException)?e.GetBaseException().Message:"暂时连不上服务，请检查网络后重试。";
    private void Open(JObject thread){if(Busy)return;CloseDesk();ClearSearchReturn();Save();active=thread;Note("");Render();}
    private void New(){if(Busy)return;CloseDesk();ClearSearchReturn();Save();active=Blank();Note("");Render();Input.Focus();}
    /// <summary>
    /// A model counts as ready when `ready` is true, `legacy` is not true, and it either lists no
    /// capabilities array or lists "chat"; a model listing only "embed" is excluded.
    /// </summary>
    private IEnumerable<JObject> Ready(){return from m in catalog.OfType<JObject>() where m.Value<bool?>("ready")==true && m.Value<bool?>("legacy")!=true && (!(m["capabilities"] is JArray caps)||caps.Values<string>().Contains("chat")) select m;}

    private static bool AutomaticFunding(string value)=>value=="byok"||value=="platform"||value=="mock";
    private bool UsesMemberModels()=>api.Owner!="" && catalog.OfType<JObject>().Any(m=>(string)m["funding"]=="platform");
    /// <summary>
    /// True when signed in, the catalog has platform-funded models and none of them are ready.
    /// </summary>
    private bool MemberModelsUnavailable()=>UsesMemberModels()&& !Ready().Any(m=>(string)m["funding"]=="platform");
    private bool AutomaticModel()=>string.IsNullOrEmpty((string)active["modelId"])||AutomaticFunding((string)active["modelPolicy"]);
    /// <summary>
    /// An explicit model must match a ready entry by id or the result is null; in automatic mode,
    /// candidates must support vision if needed, be platform-funded for members, and match a
    /// byok/platform/mock policy, then starred models come first and the stored id next.
    /// </summary>
    private JObject Selected(){var id=(string)active["modelId"];if(!AutomaticModel())return Ready().FirstOrDefault(m=>(string)m["id"]==id);var funding=(string)active["modelPolicy"];var member=UsesMemberModels();
        return Ready().Where(m=>(!NeedsVision()||SupportsVision(m))&&(!member||(string)m["funding"]=="platform")&&(!AutomaticFunding(funding)||(string)m["funding"]==funding)).OrderByDescending(m=>Stars.Values<string>().Contains((string)m["id"])).ThenByDescending(m=>(string)m["id"]==id).FirstOrDefault();}
    /// <summary>
    /// Resolves the model a reply reports: exact id first; then the requested id if it ends with
    /// ":" plus the actual id, so actual "x" with requested "p:x" yields "p:x"; else the one
    /// catalog id ending that way, with Take(2) rejecting ambiguity.
    /// </summary>
    private JObject ReplyDefinition(string actual, string requested){var model=Service.Find(catalog,actual);if(model!=null||string.IsNullOrEmpty(actual))return model;model=Service.Find(catalog,requested);if(model!=null&&requested.EndsWith(":"+actual,StringComparison.Ordinal))return model;var matches=catalog.OfType<JObject>().Where(m=>((string)m["id"]??"").EndsWith(":"+actual,StringComparison.Ordinal)).Take(2).ToArray();return matches.Length==1?matches[0]:null;}

    /// <summary>
    /// Appearance and projects apply only when the loaded profile belongs to the current owner;
    /// `remote` is rebuilt from clones of every server row.
    /// </summary>
    private void Merge(JObject ws){ if(ws!=null&&profile==api.Owner&&ws["accountAppearance"] is JObject)KeepAppearance(ws["accountAppearance"] as JObject); projects=(ws==null||profile!=api.Owner)?new JArray():ws["projects"] as JArray??new JArray();remote=new JObject();
        var rows=ws==null?null:ws["sessions"] as JArray; var pending=(JObject)state["pending"]; var next=new JArray(); var chosen=(string)active["id"];
        // Purged server rows are kept and clear their pending and conflict-copy entries; rows with
        // pending local edits are skipped so the local copy survives; otherwise the server copy
        // wins but keeps the local draft and file unless deleted.
        if(rows!=null)foreach(JObject r in rows){var id=(string)r["id"];remote[id]=r.DeepClone();if(r.Value<long?>("purgedAt")>0){pending.Remove(id);if(state["conflictCopies"] is JObject)((JObject)state["conflictCopies"]).Remove(id);next.Add(r.DeepClone());continue;}if(pending.Property(id)!=null)continue;var row=(JObject)r.DeepClone();var previous=Service.Find(Sessions,id);if(previous!=null&&(r.Value<long?>("deletedAt")??0)==0){if(!string.IsNullOrEmpty((string)previous["draft"]))row["draft"]=previous["draft"];if(previous["file"]!=null)row["file"]=previous["file"].DeepClone();}next.Add(row);}
        // Local threads the server purged are dropped; pending ones, and unknown ones that are
        // empty or draft branches, are kept; ones the server holds live are dropped; any other
        // with a draft or file is salvaged into a new blank thread, which becomes active if it
        // replaced the active one.
        foreach(JObject s in Sessions){var id=(string)s["id"];var winner=remote[id] as JObject;if(winner!=null&&winner.Value<long?>("purgedAt")>0)continue;if(pending.Property(id)!=null||(winner==null&&(((JArray)s["messages"]).Count==0||s.Value<bool?>("localDraftBranch")==true))){next.Add(s.DeepClone());continue;}if(winner!=null&&(winner.Value<long?>("deletedAt")??0)==0)continue;if((s.Value<long?>("deletedAt")??0)==0&&(!string.IsNullOrEmpty((string)s["draft"])||s["file"]!=null)){var branch=Blank();branch["title"]="恢复的草稿";branch["draft"]=s["draft"];if(s["file"]!=null)branch["file"]=s["file"].DeepClone();next.Add(branch);if(chosen==id)chosen=(string)branch["id"];}}
        // A purged tombstone is never left active; a blank thread replaces it before the merged
        // list is saved.
        state["sessions"]=next;active=Service.Find(next,chosen)??Blank(); if(active.Value<long?>("purgedAt")>0) active=Blank(); Save();
    }
    private async Task Refresh(){
        // Bumps the update token and waits for pending local writes before reading remote data.
        ++updateToken;LocalState.WaitForWrite();
        // On an owner change, or sign-out from a non-guest profile, a pending save is flushed
        // under the old profile before switching; identity failures are ignored and keep the
        // current profile.
        try{var owner=await api.Identity();if(api.Owner!=owner||owner==""&&profile!="guest"){if(saveTimer.IsEnabled)Save();api.SetOwner(owner);LocalState.Write("last-owner",new JObject{{"id",owner}});LoadOwnerProfile(owner);catalog=new JArray();remote=new JObject();Render();_=Address();}}catch{}
        // A workspace failure shows a note and returns before the catalog is loaded; an appearance
        // failure alone is ignored.
        try{if(api.Owner!=""){var ws=(await api.Workspace())["workspace"] as JObject??new JObject();try{ws["accountAppearance"]=await ReadAppearance(api.Owner);}catch{}Merge(ws);}}catch(Exception e){Note(Error(e));return;}
        // Catalog errors are shown only when the active thread names an explicit model.
        try{catalog=await api.Models();}catch(Exception e){if(!string.IsNullOrEmpty((string)active["modelId"]))Note(Error(e));}
        Render();
        UpdateRailBalance();
    }
}}
