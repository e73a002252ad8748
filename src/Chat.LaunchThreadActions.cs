/*
 * Runs queued external launch requests and a few thread and account actions for the chat window.
 * HandleLaunch takes pendingLaunch only when no other window is visible. If one is, it either
 * hands the request to an already open membership or cash window, or subscribes ResumeAfterDialog
 * and waits for that window to close. A ticket copied from launchSequence lets later steps drop
 * results once launchSequence has moved on. Rename and account deletion set loading and call
 * Controls, and their finally blocks reset loading and call Render.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using Markdig;
using System.Windows.Automation;

namespace PelnoFen
{
 internal sealed partial class Chat {
  private async void HandleLaunch() {
   ExternalTarget target=pendingLaunch;
   // Returning here leaves pendingLaunch set, so the same target can run on a later call.
   if(!launchReady||!win.IsVisible||target==null||target.Session!=null&&Busy)return;
   Window blocking=Application.Current.Windows.Cast<Window>().LastOrDefault(IsOtherVisibleWindow);
   if(blocking!=null){
    if(blocking==activeMembershipWindow&&target.Membership&&target.Owner==api.Owner&&profile==api.Owner){if(navigateMembership!=null){pendingLaunch=null;blocking.Activate();navigateMembership(target.SubscriptionOrder);}return;}
    if(blocking==activeCashWindow&&target.Cash==activeCashId&&api.Owner==profile&&target.Owner==api.Owner){pendingLaunch=null;blocking.Activate();if(refreshOpenCash!=null)await refreshOpenCash();return;}
    // Detaching from the previously awaited window keeps ResumeAfterDialog attached to at most one
    // window.
    if(waitingOn!=null)waitingOn.Closed-=ResumeAfterDialog;
    waitingOn=blocking;blocking.Closed+=ResumeAfterDialog;
    // A cash window for a different order is closed so the requested order can open once its
    // Closed event resumes the launch.
    if(blocking==activeCashWindow&&target.Cash!=null)blocking.Close();
    if(blocking.IsVisible)blocking.Activate();
    return;
   }
   pendingLaunch=null;
   int ticket=launchSequence;
   if(!string.IsNullOrEmpty(target.Owner)&&target.Owner!=api.Owner){Note("账户已切换，请重新打开原链接。");return;}
   // The request is queued again after sign-in only if launchSequence still matches the ticket.
   if(string.IsNullOrEmpty(api.Owner)){SignInOrRegister(delegate {if(ticket==launchSequence){pendingLaunch=target;DispatchLaunch();}});return;}
   string owner=api.Owner;
   if(profile!=owner)return;
   if(target.Session!=null){
    if(target.SessionOwner!=owner){Note("请使用保存这段对话的账号打开链接。");return;}
    await OpenLinkedSession(target,ticket,owner);return;
   }
   if(target.Membership){OpenMembershipPage(target.SubscriptionOrder??"");return;}
   if(target.Cash==null){await OpenWorkLocator(win,owner,target.Project,target.Task,target.Thread);return;}
   try{
    WalletOrder order=await ReadCashOrder(owner,target.Cash);
    // These checks are repeated after the await because the account, the profile or the window may
    // have changed during the read.
    if(ticket!=launchSequence||api.Owner!=owner||profile!=owner||!win.IsVisible)return;
    // If another window appeared during the read, the target goes back in the queue rather than
    // opening a second dialog on top.
    if(Application.Current.Windows.Cast<Window>().Any(IsOtherVisibleWindow)){pendingLaunch=target;DispatchLaunch();}
    else ReviewCashOrder(win,owner,order);
   }catch(Exception){
    if(ticket==launchSequence&&owner==api.Owner&&win.IsVisible)MessageBox.Show(win,"无法读取这笔充值订单。请核对登录账户及网络，然后重新打开原链接。","核对充值订单");
   }
  }
  private async void Rename(string title){
   await ChangeMetadata(title);
  }
  private async void OnChooseDeleted(){
   await ChooseDeleted();
  }
  private async Task ChooseDeleted(){
   if(Busy)return;
   var panel=new StackPanel{Margin=new Thickness(20)};
   Window dialog=Dialog("清理旧版已移除的对话",panel,360);
   var list=new ListBox{MaxHeight=180,ItemsSource=DeletedThreads().Select(t=>new Row{Title=(string)t["title"],Thread=t}).ToList()};
   AutomationProperties.SetName(list,"已移除的对话");list.SelectedIndex=0;
   var buttons=new WrapPanel();
   var action=ActionButton("永久删除",delegate{dialog.DialogResult=true;});
   action.IsEnabled=list.SelectedIndex>=0;
   var cancel=ActionButton("返回",delegate{dialog.Close();});
   cancel.IsCancel=true;
   buttons.Children.Add(action);buttons.Children.Add(cancel);
   panel.Children.Add(list);panel.Children.Add(buttons);
   dialog.Loaded+=delegate {list.Focus();};
   if(dialog.ShowDialog()==true&&list.SelectedItem!=null)await SelectLegacyDeletion(((Row)list.SelectedItem).Thread);
  }
  private async Task TrashThread(JObject thread){
   if(MessageBox.Show(win,"永久删除「"+(string)thread["title"]+"」？此操作无法撤销。","删除对话",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)==MessageBoxResult.Yes)await TrashHistory(new HashSet<string>{(string)thread["id"]});
  }
  private async Task ChangeMetadata(string title){
   if(Busy)return;
   // A null title means the active thread should be deleted.
   if(title==null){await TrashHistory(new HashSet<string>{(string)active["id"]});return;}
   if(api.Owner=="")return;
   string id=(string)active["id"];
   JObject original=remote[id] as JObject;
   // Renaming is refused while this thread still has an unsynced change in state["pending"].
   if(original==null||((JObject)state["pending"]).Property(id)!=null)return;
   JObject updated=(JObject)original.DeepClone();
   title=title.Trim();
   // Titles are trimmed first, so "  " becomes empty and is ignored, as is anything longer than 80
   // characters.
   if(title.Length==0||title.Length>80)return;
   updated["title"]=title;updated["updatedAt"]=Now();
   JObject before=state;
   // The new title is shown at once and marked pending before the server confirms it.
   active["title"]=title;active["updatedAt"]=updated["updatedAt"];Pending();
   loading=true;Controls();
   try{
    await api.Sync(updated,original);
    JObject result=await api.Workspace();
    // If state was replaced or the account changed during the sync, the response is discarded and
    // the pending mark stays on the old state object.
    if(before!=state||profile!=api.Owner)return;
    ((JObject)before["pending"]).Remove(id);
    Merge(result["workspace"] as JObject);
    Save();
    Note("已重命名");
   }catch(Exception error){Note(Error(error));}finally{loading=false;Render();}
  }
  private async void DeleteAccount(){
   loading=true;Controls();
   try{
    await api.Json("DELETE","/api/account",null,new CancellationToken());
    EndLocalLogin();
   }catch(Exception error){Note(Error(error));}finally{loading=false;Render();}
  }
 }
}
