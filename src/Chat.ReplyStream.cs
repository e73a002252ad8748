/*
 * Keeps a locally pending thread by uploading a copy of it, and applies a streamed model reply,
 * both through the host's shared state, loading flag and its Save, Render and Note helpers.
 * StreamHandler.Dispatch runs each stream event on the window dispatcher and writes into the
 * messages held by ReplyContext. ReplyContext.FinishStream records the outcome and leaves loading
 * set for FinishSync to clear.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
#pragma warning disable CS0618
namespace PelnoFen{
internal sealed partial class Chat{
 /// <summary>
 /// The source/copy pair is saved before any network call, so a retry reuses the same copy id
 /// instead of making another. Results are dropped if state or owner changed during the awaits. The
 /// pending mark is cleared only when the saved source still matches the current thread, so newer
 /// local edits stay pending.
 /// </summary>
 async Task SaveConflictCopy(){if(Busy||profile!=api.Owner||api.Owner=="")return;var before=state;JObject pending=(JObject)before["pending"];string id=(string)active["id"];if(pending.Property(id)==null)return;if(!(before["conflictCopies"] is JObject copies))before["conflictCopies"]=copies=new JObject();if(!(copies[id] is JObject copy)){copy=CloudThread(active);JObject dupe=(JObject)copy.DeepClone();dupe["id"]=Id();dupe["messages"]=CopyBranchHistory((JArray)copy["messages"]);string t=(string)copy["title"]??"";dupe["title"]=t.Substring(0,Math.Min(74,t.Length))+" · 副本";copy=new JObject{{"source",copy},{"copy",dupe}};copies[id]=copy;Save();}loading=true;Controls();try{JObject createdCopy=(JObject)copy["copy"];await api.Sync(createdCopy,null);JObject committed=await api.Workspace();if(!ReferenceEquals(before,state)||profile!=api.Owner)return;JObject ws=(JObject)committed["workspace"];if(Service.Find((JArray)ws["sessions"],(string)createdCopy["id"])==null)throw new IOException("尚未读回副本，请重试。");bool remoteMatchesSource=JToken.DeepEquals(copy["source"],CloudThread(active));if(remoteMatchesSource)pending.Remove(id);copies.Remove(id);Merge(ws);Note(remoteMatchesSource?"本机副本已保存，可在历史中查看两份对话。":"先前版本已保存为副本，当前更改仍在本机。");}catch(Exception e){if(ReferenceEquals(before,state))Note(Error(e));}finally{loading=false;Render();}}
 async Task Sync(){if(Busy||api.Owner=="")return;loading=true;Controls();try{await SaveRemote();Note("已同步");}catch(Exception e){Note(Error(e));}finally{loading=false;Controls();}}
/// <summary>
/// A cancellation requested on streaming means the user stopped. Any other
/// OperationCanceledException is treated as a timeout, and an IOException, such as the length
/// limit, shows its own message.
/// </summary>
sealed class ReplyContext { public JObject user,reply,prior; public bool resume; public Exception streamError,syncError; public Chat Host; public void FinishStream(){if(streamError!=null){reply["status"]="stopped";reply["error"]=Host.streaming.IsCancellationRequested?"已停止生成":streamError is OperationCanceledException?"等待模型回复超时，请检查连接。": streamError is IOException?streamError.Message:Chat.Error(streamError!);}Host.streaming.Dispose();Host.streaming=null;Host.active["updatedAt"]=Chat.Now();Host.loading=true;Host.Save();Host.Render();Host.Note("");} public void FinishSync(){Host.loading=false;Host.Controls();if(syncError!=null)Host.Note("回复已保存在本机，可重试同步。"+Chat.Error(syncError!));} }
/// <summary>
/// The reply is saved on the delta that first fills the accumulator, then at most once a second.
/// The view is redrawn at most every 45 ms by inserting only the unseen tail: 120 held and 100
/// shown inserts 20. It auto-scrolls only within 48 pixels of the bottom and with no selection.
/// </summary>
sealed class StreamHandler { public ReplyContext Context; public int displayed; public StringBuilder Accumulator; public Stopwatch tick,checkpoint; public Task Dispatch(JObject ev){return Context.Host.win.Dispatcher.InvokeAsync(()=>{string type=(string)ev["type"];if(type=="delta"){string s=(string)ev["text"]??"";if(Accumulator.Length+s.Length>1000000) throw new IOException("回复过长，已保留已读内容。");Accumulator.Append(s);Context.reply["text"]=Accumulator.ToString();if(Accumulator.Length==s.Length&&s.Length>0||checkpoint.ElapsedMilliseconds>=1000){Context.Host.Save();checkpoint.Restart();}if(displayed==0||tick.ElapsedMilliseconds>=45){var scroll=Context.Host.Get<ScrollViewer>("Scroll");bool atBottom=scroll.ScrollableHeight-scroll.VerticalOffset<48&&Context.Host.liveBody.Selection.IsEmpty;TextPointer end=Context.Host.liveBody.Document.ContentEnd.GetInsertionPosition(LogicalDirection.Backward);new TextRange(end,end).Text=Accumulator.ToString(displayed,Accumulator.Length-displayed);displayed=Accumulator.Length;if(atBottom)scroll.ScrollToEnd();tick.Restart();}Context.Host.Note("");}
  // Only a GUID in the hyphenated "D" form is accepted; it is stored normalized and marks the
  // reply as platform-funded.
  Guid reqId; if(type=="error"&&Guid.TryParseExact((string)ev["billingRequestId"],"D",out reqId)){Context.reply["billingRequestId"]=reqId.ToString();Context.reply["funding"]="platform";}
 // Each listed field is copied only when present; modelId is stored as resolvedModelId.
 if(type=="done"){Context.reply["status"]="complete";foreach(string k in new[]{"usage","mock","funding","continuation","billingRequestId"})if(ev[k]!=null)Context.reply[k]=ev[k];if(ev["modelId"]!=null)Context.reply["resolvedModelId"]=ev["modelId"];}
 // Research goes on the prior message when one exists and this is not a resume, otherwise on the
 // user message.
 if(type=="research")(Context.prior!=null&&!Context.resume?Context.prior:Context.user)["research"]=ev["value"];}).Task;}
}
}
}
