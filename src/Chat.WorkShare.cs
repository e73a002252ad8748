/*
 * Shows a modal dialog for sharing a task result and the report-dialog state that opens it.
 * WorkShare fetches the current share status, then lets the user create a share link, copy it, or
 * revoke it, showing the access scope, the lifetime and a QR code. ReportDialogState holds a
 * report dialog's controls and context, and renders plain text or Markdown into it. ArtifactView's
 * share handler disables the share button, awaits WorkShare, and re-enables the button once the
 * dialog closes or fails. After each await the code checks that the signed-in owner is unchanged
 * and the window is still visible before it touches the UI.
 */
using Markdig;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Diagnostics.Contracts;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;

namespace PelnoFen {
sealed partial class Chat {
async Task WorkShare(Window parent,string owner,JObject snapshot,string path) {
// The locals start as null so the lambdas below can refer to each other, and to controls that are
// only built later.
JObject current=null;Window dialog=null;
TextBlock note=null;Button primary=null,stop=null;Action render=null;
// Both buttons stay disabled while the request runs. On success, current is replaced with the
// returned share and redrawn. On failure, both buttons stay disabled and the note asks the user to
// reopen the dialog. The generation and sha256 values are sent with every request; policyRevision
// is sent only when creating and only when present.
Func<bool,Task> change=null;change=async create=>{if(owner!=api.Owner||!parent.IsVisible)return;primary.IsEnabled=stop.IsEnabled=false;try{var body=new JObject();body.Add("action",create?"share-delivery":"revoke-delivery-share");body.Add("expectedAccountId",owner);body.Add("id",snapshot["taskId"]);body.Add("sha256",snapshot["sha256"]);body.Add("generation",current["generation"]);body.Add("confirmed",true);if(create&&current["policyRevision"]!=null)body["expectedPolicyRevision"]=current["policyRevision"];var answer=await api.Json("POST","/api/agent/tasks",body);if(!dialog.IsVisible||owner!=api.Owner)return;current=(JObject)answer["share"];render();if(!create)note.Text="分享已停止。";stop.IsEnabled=true;}catch(Exception){note.Text="请关闭并重新打开，核对分享状态、访问范围和有效期。";}};
// A link counts as created only when token is a JSON string.
render=()=>{bool created=current["token"]!=null&&current["token"].Type==JTokenType.String;
// The button is disabled only when there is no link and allowNewLinks is explicitly false. If
// allowNewLinks is missing, Value returns null, and null != false, so the button is enabled.
primary.Content=created?"复制链接":"创建分享链接";primary.IsEnabled=created||current.Value<bool?>("allowNewLinks")!=false;
stop.Visibility=created?Visibility.Visible:Visibility.Collapsed;
string aud=(string)current["audience"];
string audience=aud=="owner"?"仅本人可读":aud=="signed-in"?"持链接且已登录的用户可读":aud=="public"?"持链接的任何人可读":"服务未提供访问范围，请向管理员核对";
long? expires=current.Value<long?>("expiresAt");int? days=current.Value<int?>("lifetimeDays");
// After creation, the local expiry is shown only if expiresAt is positive and not above the fixed
// bound. Before creation, lifetimeDays is shown only if it is positive.
string life=created&&expires>0&&expires<=253402300799999L?"有效至 "+DateTimeOffset.FromUnixTimeMilliseconds(expires.Value).LocalDateTime.ToString("yyyy-MM-dd HH:mm"):!created&&days>0?"有效期 "+days+" 天":"服务未提供有效期";
note.Text=primary.IsEnabled?audience+"。"+life+"。":"新的分享链接已暂停。";};
// The query is appended with "&", so path must already carry a query string. If the response has
// no share object, no dialog opens.
var status=await api.Json("GET",path+"&artifact=share-status");current=status["share"] as JObject;
if(!parent.IsVisible||owner!=api.Owner||current==null)return;
var panel=new StackPanel{Margin=new Thickness(20)};dialog=Dialog("分享成果",panel,430);dialog.Owner=parent;panel.Children.Add(new TextBlock{Text=ResultName(snapshot),FontSize=18,TextWrapping=TextWrapping.Wrap});
note=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,10)};panel.Children.Add(note);
var qr=new Image{Width=180,Height=180,HorizontalAlignment=HorizontalAlignment.Left,Visibility=Visibility.Collapsed};var scan=new TextBlock{Text="若仍无法扫码，请使用「复制链接」，在电脑浏览器订阅 Yonder Works。",TextWrapping=TextWrapping.Wrap,Visibility=Visibility.Collapsed};panel.Children.Add(qr);panel.Children.Add(scan);
var actions=new WrapPanel();panel.Children.Add(actions);
// The buttons start with empty actions. Their real handlers are attached below, once change and
// current exist.
primary=ActionButton("创建分享链接",()=>{});stop=ActionButton("停止分享",()=>{});
actions.Children.Add(primary);actions.Children.Add(stop);
var close=ActionButton("关闭",dialog.Close);close.IsCancel=true;actions.Children.Add(close);
primary.Click+=async(s,e)=>{if(owner!=api.Owner)return;
string token=(string)current["token"];if(string.IsNullOrEmpty(token)){await change(true);return;}
// A token that is not exactly 43 letters, digits, underscores or hyphens is reported as invalid
// and never copied.
if(!Regex.IsMatch(token,"^[A-Za-z0-9_-]{43}$")){note.Text="分享链接无效。";return;}
// The clipboard can be held by another process, which raises ExternalException; the user is asked
// to try again.
try{Clipboard.SetText("https://results.example/shared-result#"+token);note.Text="链接已复制。";}catch(ExternalException){note.Text="剪贴板暂时忙，请再次复制。";}};
stop.Click+=async(s,e)=>await change(false);
// paint keeps the first render. Because change reads the render variable when it runs, it also
// uses this wrapped version, which redraws the QR code after each change.
var paint=render;render=()=>{paint();string t=current["token"]?.Type==JTokenType.String?(string)current["token"]:null;bool shown=t!=null&&Regex.IsMatch(t,"^[A-Za-z0-9_-]{43}$");qr.Source=shown?WorkQr("https://results.example/shared-result#"+t):null;qr.Visibility=scan.Visibility=shown?Visibility.Visible:Visibility.Collapsed;};
// ShowDialog blocks until the window closes, so the returned task completes only then.
render();dialog.ShowDialog();}

sealed class ReportDialogState {
public Window dialog;public ContentControl reportArea;public string displayed;public bool formatted;public Action<string,bool> showContent;public TextBlock info;public string basePath;
public Button read,download,deliver,share;public Chat Host;public string owner;public JObject task,project;
/// <summary>
/// Identical text in the same mode skips the rebuild. Null counts as empty, and empty clears the
/// area.
/// </summary>
public void DisplayText(string text,bool markdown){string body=text??"";if(displayed==body&&formatted==markdown)return;displayed=body;formatted=markdown;if(body.Length==0){reportArea.Content=null;return;}
var viewer=new RichTextBox{IsReadOnly=true,IsDocumentEnabled=true,BorderThickness=new Thickness(0),
Background=Brushes.Transparent,Margin=new Thickness(0,12,0,0),Padding=new Thickness(0),
VerticalScrollBarVisibility=ScrollBarVisibility.Disabled};
viewer.Document=markdown?Reading.Document(body):new FlowDocument(new Paragraph(new Run(body))){PagePadding=new Thickness(0),FontSize=15};
// The foreground is a resource reference, so it follows theme changes.
viewer.Document.SetResourceReference(FlowDocument.ForegroundProperty,"InkBrush");
AutomationProperties.SetName(viewer,"工作内容");reportArea.Content=viewer;if(markdown)Reading.LayoutTables(viewer);}
public void ShowSources(){Host.WorkSources(dialog,owner,task,project);}
public void CloseDialog(){dialog.Close();}
}

sealed partial class ArtifactView {
public ReportDialogState Report;public JObject preview;public Func<Task> refresh;
public async void OnShareClick(object s,RoutedEventArgs e){
// Nothing happens without a preview, or if the signed-in account has changed since the dialog
// opened.
if(preview==null||Report.Host.api.Owner!=Report.owner)return;
Report.share.IsEnabled=false;
// Errors from WorkShare appear in the info line, and the finally block always re-enables the
// button.
try{try{await Report.Host.WorkShare(Report.dialog,Report.owner,preview,Report.basePath);}catch(Exception ex){Report.info.Text=Error(ex);}}
finally{Report.share.IsEnabled=true;}}
}
}
}
