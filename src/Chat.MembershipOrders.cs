/*
 * Loads a membership dialog's subscription orders, plan state and model credit, and follows up on
 * single payments. loadOrders works in one of two modes. It either reads one billing page by the
 * "before" cursor, or it fetches membership, billing and account together, checks that every reply
 * names the owner account, and then fills the plan, credit text, charges, order list and purchase
 * button. resume and confirmPayment lock the panel, ask about one order, then call load with that
 * order and show their message afterwards. After each await the code returns early when current()
 * is false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace PelnoFen;

internal sealed partial class Chat
{
 private sealed partial class MembershipDialogState
 {
 /// <summary>
 /// The panel and purchase button are disabled and offers is nulled first. On any exception the
 /// catch clears the list, plan and paging, and purchase stays disabled.
 /// </summary>
 async Task loadOrders(string selected)
 {
  panel.IsEnabled=false;purchase.IsEnabled=false;offers=null;status.Text=Host.PreviousCaption("member");
  try
  {
   // The order filter is the selected argument, or the saved subscriptionCheckout when that is
   // null. An empty value adds no order parameter.
   string expected="expectedAccountId="+Uri.EscapeDataString(owner),
    checkout=selected??(string)Host.state["subscriptionCheckout"],order=string.IsNullOrEmpty(checkout)?"":"&order="+Uri.EscapeDataString(checkout);
   // Paged mode needs no target order and a non-empty cursor. For example, checkout "" with before
   // "abc" takes the single-request branch and hides the summary, credit heading and entitlement.
   bool paged=string.IsNullOrEmpty(checkout)&&before.Length>0;
   chargeHistory.Visibility=Visibility.Collapsed;chargeRows.Children.Clear();
   summary.Visibility=creditHeading.Visibility=entitlement.Visibility=paged?Visibility.Collapsed:Visibility.Visible;
   if(paged)
   {
    JObject page=await Host.api.Json("GET","/api/billing?"+expected+"&before="+Uri.EscapeDataString(before));
    if(!current())return;
    var pageOrders=page["orders"] as JArray;
    // A page is accepted only if it echoes both the owner and the requested cursor and holds at
    // most 100 orders.
    if((string)page["accountId"]!=owner||(string)page["orderPageBefore"]!=before||pageOrders==null||pageOrders.Count>100)
     throw new InvalidDataException("订阅订单列表未能核对。");
    // A page reply carries no refund, operation or review data, so one empty array is passed for
    // all three.
    var empty=new JArray();var rows=ReadSubscriptionRows(owner,pageOrders,empty,empty,empty);
    orders.Items.Clear();selection();scopedPage=false;status.Text="";
    foreach(SubscriptionRow row in rows)orders.Items.Add(row);
    var visibleTarget=rows.FirstOrDefault(x=>x.Id==checkout);
    if(visibleTarget!=null)orders.ScrollIntoView(visibleTarget);
    hint.Text="这一页没有可见订单。";hint.Visibility=rows.Length==0?Visibility.Visible:Visibility.Collapsed;pageControls(page);
   }
   else
   {
   // Task.WhenAll returns results in argument order, so indexes 0, 1 and 2 are membership, billing
   // and account.
   JObject[] pages=await Task.WhenAll(Host.api.Json("GET","/api/membership?view=service&"+expected),
    Host.api.Json("GET","/api/billing?"+expected+order),Host.api.Json("GET","/api/account"));
   JObject membership=pages[0],scoped=pages[1],account=pages[2];
   if(!current())return;
   // An orderScope means the billing reply covers one order. If that order differs from the
   // requested one, the load fails.
   scopedPage=scoped["orderScope"]!=null;if(scopedPage&&(string)scoped["orderScope"]!=checkout)throw new InvalidDataException("原订阅订单已变化，请重新打开。");
   if((string)account.SelectToken("account.id")!=owner||(string)scoped["accountId"]!=owner||(string)membership["accountId"]!=owner)throw new InvalidDataException("登录账户已变化，请重新打开会员页。");
   if(!scopedPage)pageControls(scoped);
   var entitlementJson=(JObject)membership["membership"];var plan=(string)entitlementJson.SelectToken("plan.name");
   if(string.IsNullOrWhiteSpace(plan))throw new InvalidDataException("会员权益尚未确认。");
   var orderList=(JArray)scoped["orders"];var refunds=(JArray)scoped["refunds"];
   var refundOperations=(JArray)scoped["refundOperations"];
   var reviews=(scoped["paymentReviews"] as JArray)??new JArray();
   if(orderList==null||orderList.Count>100||refunds==null||refundOperations==null)
    throw new InvalidDataException("订阅订单清单不完整。");
   var rows=ReadSubscriptionRows(owner,orderList,refunds,refundOperations,reviews);
   // Paused service takes precedence over the free plan, which takes precedence over active or
   // expired. A missing or null expiresAt adds no suffix.
   string state=(bool)entitlementJson["servicePaused"]?"服务已暂停":(string)entitlementJson.SelectToken("plan.id")=="free"?"基础账户":(bool)entitlementJson["active"]?"权益有效":"权益已到期或暂停",
    expiry=entitlementJson["expiresAt"]!=null&&entitlementJson["expiresAt"].Type!=JTokenType.Null?" · 到期 "+StatementTime(entitlementJson["expiresAt"]):"";
   Host.RememberCaption("member",plan+" · "+state);planName.Text=plan;planInfo.Text=state+expiry;
   string funding=(string)entitlementJson["funding"];
   // Charges are listed only for unscoped replies with at most 50 entries. The section is shown
   // for platform funding even when no row was added.
   if(!scopedPage&&scoped["modelCharges"] is JArray recentCharges&&recentCharges.Count<=50)
   {
    int shown=Host.AddMemberCharges(chargeRows,recentCharges);
    if(funding=="platform"||shown>0)chargeHistory.Visibility=Visibility.Visible;
   }
   if(funding=="byok")entitlement.Text="当前套餐使用个人模型连接，费用由供应商收取。";
   else if(funding=="platform")
   {
    long limit=WalletNumber(entitlementJson.SelectToken("modelCredit.limitMicros")),
     used=WalletNumber(entitlementJson.SelectToken("modelCredit.settledMicros")),
     authHeld=WalletNumber(entitlementJson.SelectToken("modelCredit.heldMicros")),
     occupied=WalletNumber(entitlementJson.SelectToken("modelCredit.occupiedMicros"));
    // Amounts are in micros, divided by 1,000,000 for yuan. Settled plus held must equal occupied,
    // with an overflow check. For example, 2,000,000 + 500,000 = 2,500,000 passes, and the
    // available amount is max(0, limit − occupied).
    if(checked(used+authHeld)!=occupied)
     throw new InvalidDataException("额度金额待核对。");
    var purchased=entitlementJson.SelectToken("modelCredit.purchased") as JObject;
    // A purchased block replaces the monthly limit on the second line with its own limitMicros and
    // adds the released/installments count.
    long visibleLimit=purchased==null?limit:WalletNumber(purchased["limitMicros"]);
    entitlement.Text="可用额度  "+Yuan(Math.Max(0,limit-occupied)/1000000m)+Environment.NewLine+
                     (purchased==null?"本月总额  ":"本单累计已发  ")+Yuan(visibleLimit/1000000m)+Environment.NewLine+
                     "已使用  "+Yuan(used/1000000m);
    if(purchased!=null)entitlement.Text+=Environment.NewLine+"已发 "+(int)purchased["released"]+"/"+(int)purchased["installments"]+" 期";
    if(authHeld>0)entitlement.Text+=Environment.NewLine+"暂占  "+Yuan(authHeld/1000000m)+" · 等待结算";
   }
   else throw new InvalidDataException("额度来源待核对。");
   hint.Text=rows.Length==0?"暂无订阅订单。":rows.Any(x=>x.State=="pending")?"有订阅待付款，可打开原订单。":"";
   hint.Visibility=hint.Text.Length==0?Visibility.Collapsed:Visibility.Visible;
   status.Text="";
   orders.Items.Clear();selection();foreach(SubscriptionRow row in rows)orders.Items.Add(row);
   var target=rows.FirstOrDefault(x=>x.Id==checkout);if(target!=null)orders.ScrollIntoView(target);
   // More than 200 offers, or none at all, throws into the catch after the list was already
   // filled.
   offers=scoped["offers"] as JArray;if(offers==null||offers.Count>200)throw new InvalidDataException("套餐清单不完整。");
   var checkoutProducts=scoped["checkoutProducts"] as JArray;
   var appPaymentChannels=scoped["appPaymentChannels"] as JArray;
   payments=(bool)scoped["paymentsEnabled"]&&checkoutProducts!=null&&
    checkoutProducts.Values<string>().Contains("page");
   appPayments=(bool)scoped["paymentsEnabled"]&&appPaymentChannels!=null&&
    appPaymentChannels.Values<string>().Any(x=>x=="alipay"||x=="wechat");
   emailVerified=(bool)scoped["emailVerified"];
   // When only app channels (alipay or wechat) are available and nothing is pending, the hint
   // points to the Android client.
   if(!payments&&appPayments&&!rows.Any(x=>x.State=="pending"))
   {
    hint.Text="购买或续期可在安卓客户端的“会员与订阅订单”中办理。";
    hint.Visibility=Visibility.Visible;
   }
   string lastPayment=(string)Host.state["subscriptionCheckout"];
   var resumed=rows.FirstOrDefault(x=>x.Id==lastPayment);
   // The saved checkout id is dropped once its row is no longer pending, or when it is a wechat
   // checkout.
   if(resumed!=null&&(resumed.State!="pending"||resumed.CheckoutChannel=="wechat"))
   {
    Host.state.Remove("subscriptionCheckout");Host.Save();
   }
   orders.SelectedItem=rows.FirstOrDefault(x=>x.Id==checkout);
   if(!string.IsNullOrEmpty(checkout)&&orders.SelectedItem==null)
   {
    // A scoped reply without the requested order clears wanted and reloads the full list before
    // showing the not-found status.
    if(scopedPage){wanted="";await load("");if(current())status.Text="当前账号未找到这笔订阅订单。";return;}
    else if(current())status.Text="当前账号未找到这笔订阅订单。";
   }
   else if(orders.SelectedItem!=null)backToList.Focus();
   bool create=Host.state["subscriptionCreate"]is JObject;
   purchase.Content=create?"核对上次建单":"购买或续期";
   // A saved subscriptionCreate object always enables the button. Otherwise purchase needs page
   // payments and no pending order.
   purchase.IsEnabled=create||(payments&&!rows.Any(x=>x.State=="pending"));
   }
  }
  catch(Exception x){if(!current())return;nextBefore=null;earlier.Visibility=Visibility.Collapsed;newer.Visibility=pagesBack.Count>0?Visibility.Visible:Visibility.Collapsed;orders.Items.Clear();selection();planName.Text="会员信息未读到";planInfo.Text=entitlement.Text=hint.Text="";status.Text=Error(x)+" 请刷新重试。";}
  finally{if(current())panel.IsEnabled=true;}
 }

 async Task resume(string order,string id,string kind)
 {
  // Runs only while the panel is enabled and wanted still equals this order. The CheckBank message
  // is shown after the reload.
  if(!current()||!panel.IsEnabled||wanted!=order)return;
  panel.IsEnabled=false;status.Text="正在向支付宝核对…";
  try
  {
   string message=await Host.CheckBank(owner,order,id,kind,EmailOrigin.Subscription);
   if(!current())return;
   await load(order);
   if(current())status.Text=message;
  }
  catch(Exception x){if(current())status.Text=Error(x);}
  finally{if(current())panel.IsEnabled=true;}
 }

 async Task confirmPayment(string id)
 {
  if(!current()||!panel.IsEnabled||string.IsNullOrEmpty(id))return;
  // resumableOrder is set again only for an unconfirmed outcome that allows resuming.
  resumableOrder=null;panel.IsEnabled=false;
  // This default message remains if the query throws or returns an unknown outcome, because the
  // empty catch swallows errors and the reload still runs.
  string message="暂未从付款渠道核实结果，请稍后核对原单。";
  try
  {
   JObject result=await Host.api.Json("POST","/api/billing",
    new JObject{["action"]="query",["id"]=id,["expectedAccountId"]=owner});
   if((string)result["orderId"]!=id)throw new InvalidDataException();
   switch((string)result["outcome"])
   {case"paid":message="付款已确认，已更新会员与订单。";break;
    case"review":message="已收到付款凭证，这笔订单正在核对。";break;
    case"unconfirmed":
     bool resume=result["canResumePayment"]is JValue value&&value.Type==JTokenType.Boolean&&(bool)value;
     message=resume&&orders.SelectedItem is SubscriptionRow selectedWechat&&
      selectedWechat.Id==id&&selectedWechat.CheckoutChannel=="wechat"
      ?"微信确认尚未付款，可在安卓客户端继续支付原订单。"
      :resume?"渠道确认这笔订单尚未付款，可继续支付原订单。":
      "付款渠道尚未确认到账，请稍后核对原单。";
     // A resumable order also clears the saved checkout id when it matches.
     if(resume&&current()&&(string)Host.state["subscriptionCheckout"]==id)
     {Host.state.Remove("subscriptionCheckout");Host.Save();}
     if(resume&&current())resumableOrder=id;break;}
  }catch{}
  if(!current())return;
  await load(id);
  // The message is shown only if a row is selected after the reload.
  if(current()&&orders.SelectedItem is SubscriptionRow)status.Text=message;
 }
 }
}
