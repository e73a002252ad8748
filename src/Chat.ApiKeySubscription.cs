/*
 * Runs the chat window's API key dialog and subscription dialog, plus a small holder that resends
 * a stored reply. The key dialog lists chat models that have at least one URL and saves a vendor
 * key for the chosen model. The subscription dialog asks the billing endpoint for a quote and
 * checks it before confirming an order becomes possible. Each server call sends the owner account
 * as expectedAccountId. Refresh and OnPreview recheck the owner and visibility after awaiting, so
 * a late reply is dropped.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace PelnoFen
{
  sealed partial class Chat
  {
    sealed partial class ApiKeyDialog
    {
      public async Task Refresh()
      {
        // If the signed-in account changed since the dialog opened, the dialog closes instead of
        // loading another account's models.
        if (Host.api.Owner != owner) { dialog.Close(); return; }
        fields.Visibility = save.Visibility = Visibility.Collapsed; retry.Visibility = Visibility.Collapsed;
        model.IsEnabled = key.IsEnabled = save.IsEnabled = false;
        status.Text = "正在读取可连接的型号…";
        try
        {
          var connection = await Host.api.Json("GET", "/api/connections?purpose=chat&expectedAccountId=" + Uri.EscapeDataString(owner));
          // The dialog may have closed during the request; the reply is then discarded.
          if (!dialog.IsVisible) return;
          if (owner != Host.api.Owner) { dialog.Close(); return; }
          // A missing chatModels array counts as empty, and models whose urls array is missing or
          // empty are skipped, so each choice has a base URL.
          var models = ((connection["chatModels"] as JArray) ?? new JArray()).OfType<JObject>()
                        .Where(m => (m["urls"] as JArray ?? new JArray()).Count > 0)
                        .Select(m => new Choice {Label = (string) m["name"] + " · " + (string) m["vendor"], Model = m}).ToList();
          model.ItemsSource = models;
          model.SelectedIndex = models.Count == 0 ? -1 : 0;
          // With no models, every input stays disabled and only retry is shown.
          model.IsEnabled = key.IsEnabled = save.IsEnabled = models.Count > 0;
          status.Text = save.IsEnabled ? "保存会替换所选供应商的原连接。" : "当前没有可连接的聊天型号。";
          if (save.IsEnabled) { fields.Visibility = save.Visibility = Visibility.Visible; model.Focus(); }
          else { retry.Visibility = Visibility.Visible; retry.Focus(); }
        }
        catch (Exception exception)
        {
          if (!dialog.IsVisible) return;
          status.Text = Error(exception); retry.Visibility = Visibility.Visible; retry.Focus();
        }
      }

      public async void Open() { await load(); }

      public async void Retry() { await load(); }

      public async void Save()
      {
        var choice = model.SelectedItem as Choice;
        // The writing flag stops a second PUT while one is in flight, for example on a double
        // click.
        if (choice == null || writing) return;
        if (owner != Host.api.Owner) { dialog.Close(); return; }
        string apiKey = key.Password.Trim();
        // Keys are trimmed first; a result under 8 characters or with inner whitespace is rejected
        // before any request.
        if (apiKey.Length < 8 || apiKey.Any(char.IsWhiteSpace)) { status.Text = "请核对供应商 API Key。"; key.Focus(); return; }
        JObject target = choice.Model;
        writing = true; save.IsEnabled = cancel.IsEnabled = model.IsEnabled = key.IsEnabled = false;
        try
        {
          // The first URL is used, which Refresh guaranteed exists.
          var reply = await Host.api.Json("PUT", "/api/connections", new JObject
          {
            ["expectedAccountId"] = owner,
            ["vendorId"] = (string) target["vendor"],
            ["modelId"] = (string) target["id"],
            ["baseUrl"] = (string) target["urls"][0],
            ["apiKey"] = apiKey
          });
          key.Clear(); writing = false; dialog.Close(); await Host.Refresh();
          // A missing or false enabled flag still means the connection was saved, so only a note
          // is shown.
          if (reply.Value<bool?>("enabled") != true) Host.Note("连接已保存，所选型号暂不可用。");
          Host.Input.Focus();
        }
        catch (Exception exception) { status.Text = Error(exception); }
        finally { writing = false; save.IsEnabled = cancel.IsEnabled = model.IsEnabled = key.IsEnabled = true; }
      }
    }

    sealed class RecoveryState
    {
      public Chat Host;
      public JObject reply;

      public async void SendReply()
      {
        // Resends the stored reply through the host.
        await Host.Send(reply);
      }
    }

    sealed partial class SubscriptionDialog
    {
      /// <summary>
      /// Snapshot of the host's owner version; IsCurrent compares it to detect an account switch.
      /// </summary>
      public long epoch;
      public Window dialog;
      public ListBox list;
      public TextBlock details;
      public Button preview;
      public Button confirm;
      public Button back;
      public JObject intent;
      public string revision;
      public string resultId;
      public bool busy;
      public Func<bool> current;
      public Action show;
      public Chat Host;
      public string owner;
      public bool payments;

      public void Dismiss()
      {
        dialog.Close();
      }

      public bool IsCurrent()
      {
        // Stale if the owner changed in the API or profile, the owner version moved, or the dialog
        // is hidden.
        return Host.api.Owner == owner && Host.profile == owner && Host.api.OwnerVersion == epoch && dialog.IsVisible;
      }

      public void RefreshControls()
      {
        var selected = list.SelectedItem as SubscriptionOffer;
        // Once an intent exists, the list is locked and preview hidden, so the existing order is
        // checked instead of quoting again.
        list.IsEnabled = !busy && intent == null; preview.Visibility = intent == null ? Visibility.Visible : Visibility.Collapsed;
        preview.IsEnabled = !busy && selected != null && selected.Ready && payments;
        // Confirm shows for an existing intent or after a quote has set revision.
        confirm.Visibility = intent != null || revision != null ? Visibility.Visible : Visibility.Collapsed;
        confirm.Content = intent != null ? "核对上次建单" : "确认并创建订单"; confirm.IsEnabled = back.IsEnabled = !busy;
      }

      public void OnSelectionChanged(object s, SelectionChangedEventArgs e)
      {
        // Clearing revision on each selection change keeps one offer's quote from confirming
        // another.
        var selected = list.SelectedItem as SubscriptionOffer; revision = null;
        if (selected != null) details.Text = !selected.Ready ? selected.Reason : !payments ? "会员收款渠道暂未开放。" : "查看生效时间后可确认订单。";
        show();
      }

      public void OnClosing(object s, CancelEventArgs e)
      {
        // Closing is refused while a request runs.
        if (busy) e.Cancel = true;
      }

      public async void OnPreview(object s, RoutedEventArgs e)
      {
        var selected = list.SelectedItem as SubscriptionOffer;
        if (!current() || busy || selected == null || !selected.Ready || !payments || intent != null) return;
        busy = true; revision = null; show();
        try
        {
          var reply = await Host.api.Json("POST", "/api/billing", new JObject { ["action"] = "quote", ["priceId"] = selected.PriceId, ["expectedAccountId"] = owner });
          if (!current()) return;
          JToken quote = reply["quote"], price = quote["price"]; string nextRevision = (string) quote["revision"];
          // The quote must match the selected offer in id, name, amount and days, be priced in
          // CNY, carry a 64-character lowercase hex revision and end after it starts; otherwise
          // the user must reopen.
          if ((string) price["id"] != selected.PriceId || (string) price["name"] != selected.Name || (string) price["currency"] != "CNY"
              || WalletNumber(price["amount"]) != selected.Fen || WalletNumber(price["days"]) != selected.Days || nextRevision == null
              || !Regex.IsMatch(nextRevision, @"\A[a-f0-9]{64}\z") || WalletNumber(quote["endsAt"]) <= WalletNumber(quote["startsAt"]))
            throw new InvalidDataException("套餐或服务期已变化，请重新打开。");
          // Only renewal, new and scheduled-change are accepted; any other intent leaves revision
          // unset.
          string label = (string) quote["intent"] == "renewal" ? "续期" : (string) quote["intent"] == "new" ? "新订阅"
                         : (string) quote["intent"] == "scheduled-change" ? "下周期变更" : null;
          if (label == null) throw new InvalidDataException("服务期尚未确认。");
          details.Text = label + " · " + selected + "\n" + StatementTime(quote["startsAt"]) + " 至 " + StatementTime(quote["endsAt"]) + "\n" + (string) quote["note"];
          // Revision is set last, so any earlier exception keeps confirm hidden.
          revision = nextRevision;
        }
        catch (Exception exception) { if (current()) details.Text = Error(exception); }
        finally { busy = false; show(); }
      }
    }
  }
}
