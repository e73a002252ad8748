/*
 * Runs two modal dialogs for the chat window: email verification and resuming an open cash order.
 * The email dialog first reads the account, then its verification status, and only then lets the
 * user request a mail or submit a pasted credential. After every await it checks that the same
 * dialog, owner and visit are still current, and drops the reply if not. The cash dialog picks its
 * text from shared state and leaves the restore work to RestoreCashWindow.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PelnoFen {
sealed partial class Chat {

void Email(bool fromSettings,Action<bool> done) {
 // Each call bumps emailVisit, so callbacks from an earlier dialog stop passing current().
 long visit=++emailVisit;
 string owner=api.Owner;
 Window dialog=FormPart<Window>("window");dialog.Title="验证邮箱";
 TextBlock recipient=FormPart<TextBlock>("account"),message=FormPart<TextBlock>("message");recipient.Text="正在读取账户信息";
 Label label=FormPart<Label>("label");
 PasswordBox token=FormPart<PasswordBox>("password");
 Button send=FormPart<Button>("send"),submit=FormPart<Button>("submit"),cancel=FormPart<Button>("cancel"),retry=FormPart<Button>("retry");
 string endpoint=api.Owner==null?"":"/api/account/email?expectedAccountId="+Uri.EscapeDataString(api.Owner);
 DispatcherTimer timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
 DateTime resendAt=DateTime.MinValue;
 bool ready=false,delivery=false,pending=false,sent=false;
 // All UI updates and request results are gated by this check, so a closed dialog or a changed
 // owner ignores late replies.
 Func<bool> current=delegate{return dialog.IsVisible && api.Owner==owner && emailVisit==visit;};
 Action controls=delegate{
  // For example, resendAt 12.3 s ahead gives 13; once it passes, Math.Max clamps to 0, which
  // re-enables sending and stops the timer.
  int wait=(int)Math.Max(0,Math.Ceiling((resendAt-DateTime.UtcNow).TotalSeconds));
  send.Content=wait>0?wait+" 秒后可重发":(sent?"重新发送":"发送验证邮件");
  send.IsEnabled=ready&&delivery&&!pending&&wait==0&&current();
  token.IsEnabled=ready&&!pending&&current();
  submit.IsEnabled=token.IsEnabled&&!String.IsNullOrWhiteSpace(token.Password);
  if(wait==0) timer.Stop();
 };
 // Outside settings, setting DialogResult closes the dialog; from settings it stays open and shows
 // the verified state.
 Action complete=delegate{if(!fromSettings) dialog.DialogResult=true;else{ready=false;timer.Stop();token.Clear();submit.Visibility=send.Visibility=label.Visibility=token.Visibility=Visibility.Collapsed;message.Text="邮箱已验证";cancel.Focus();}};
 Func<string,Task> act=async delegate(string action){
  // Blocks double clicks, clicks before read has finished, and clicks for a stale dialog.
  if(!current() || pending || !ready) return;
  JObject body=new JObject{{"action",action},{"expectedAccountId",owner}};
  if(action=="verify") body["token"]=token.Password.Trim();
  pending=true;controls();message.Text=action=="verify"?"正在验证…":"正在发送…";
  try{
   JObject value=await api.Json("POST",endpoint,body);
   if(!current()) return;
   // Only a literal true counts; a missing or null ok is treated as failure.
   if(value.Value<Boolean?>("ok")!=true) throw new InvalidDataException("未能确认操作结果，请重新打开账户邮箱核对。");
   if(value.Value<Boolean?>("verified")==true){complete();return;}
   if(action!="request") throw new InvalidDataException("尚未确认邮箱验证结果。");
   // A sent mail starts a 60 s resend cooldown, counted down by the one-second timer.
   sent=true;resendAt=DateTime.UtcNow.AddSeconds(60);timer.Start();message.Text="请从最新邮件复制完整验证凭据，30 分钟内有效。";
  }catch(Exception caught){if(current())message.Text=Error(caught);}finally{pending=false;if(current()){controls();if(token.IsVisible)token.Focus();}}
 };
 Func<Task> read=async delegate{
  retry.Visibility=Visibility.Collapsed;message.Text="";controls();
  try{
   JObject account=(await api.Json("GET","/api/account"))["account"] as JObject;
   if(!current()) return;
   if(account==null || (string)account["id"]!=owner || String.IsNullOrWhiteSpace((string)account["email"])) throw new InvalidDataException("账号已变化，请返回后重新打开。");
   recipient.Text=(string)account["email"];
   JObject status=await api.Json("GET",endpoint);
   if(!current()) return;
   if((string)status["accountId"]!=owner) throw new InvalidDataException("账号已变化，请返回后重新打开。");
   // An integer verifiedAt means the email is already verified, so the dialog finishes without the
   // send step.
   if(status["verifiedAt"]!=null && status["verifiedAt"].Type==JTokenType.Integer){complete();return;}
   // With delivery off, sending stays disabled, but an existing credential can still be entered.
   delivery=status.Value<Boolean?>("deliveryEnabled")==true;ready=true;
   if(!delivery) message.Text="暂时无法发送新邮件。已有有效凭据可直接验证。";
   controls();
   if(delivery) send.Focus();else token.Focus();
  }catch(Exception caught){if(current()){message.Text=Error(caught);retry.Visibility=Visibility.Visible;retry.Focus();}}
 };
 timer.Tick+=delegate(object s,EventArgs e){controls();};
 token.PasswordChanged+=delegate{controls();};
 send.Click+=async delegate{await act("request");};
 submit.Click+=async delegate{await act("verify");};
 cancel.Click+=delegate{dialog.Close();};
 dialog.Closed+=delegate{timer.Stop();token.Clear();};
 dialog.Icon=win.Icon;
 retry.Click+=async delegate{await read();};
 // Reading starts on Loaded so the controls are shown; Retry runs the same read again.
 dialog.Loaded+=async delegate{await read();};
 dialog.ShowDialog();
 Done(dialog,done);
}

async Task RestoreCashVisit() {
 Window dialog=FormPart<Window>("window");
 TextBlock message=FormPart<TextBlock>("message");
 Button close=FormPart<Button>("cancel");
 // A null window is passed here, unlike the resume button, which passes the dialog.
 Func<Task> read=delegate{return RestoreCashWindow(null,delegate(string text){message.Text=text;});};
 Button resume=FormPart<Button>("resume");
 resume.Click+=async delegate{resume.IsEnabled=false;
  try {
   await RestoreCashWindow(dialog,delegate(string text){message.Text=text;});
  } finally {
   resume.IsEnabled=true;
   // After each attempt, resume is shown only while state still holds a valid open order.
   resume.Visibility=WorkId((string)state["openCashOrder"])?Visibility.Visible:Visibility.Collapsed;
  }
 };
 message.Text=state.ContainsKey("openCashError")?(string)state["openCashError"]:(WorkId((string)state["openCashOrder"])?"确认最近操作并刷新收款状态。":"请先在社区发起充值。");
 // With no open order, nothing is read; resume stays visible only if an error message is shown.
 if(!WorkId((string)state["openCashOrder"])){if(!state.ContainsKey("openCashError"))resume.Visibility=Visibility.Collapsed;close.Focus();return;}
 resume.Focus();
 await read();
}
}}
