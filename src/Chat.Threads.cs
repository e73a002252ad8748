namespace PelnoFen;

using Newtonsoft.Json.Linq;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

internal sealed partial class Chat {
    private double returnOffset;
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
    /// <summary>Gives a dialog's title bar the dark or light frame of the current palette (DWM attribute 20).</summary>
    private static void Caption(Window dialog) {
        int dark = dialog.TryFindResource("CanvasBrush") is SolidColorBrush canvas && canvas.Color.R + canvas.Color.G + canvas.Color.B < 384 ? 1 : 0;
        DwmSetWindowAttribute(new WindowInteropHelper(dialog).Handle, 20, ref dark, sizeof(int));
    }
    private static bool Conflict(Exception error) => error is Service.ResponseError response && response.Status == 409;
    private static MenuItem AccountDestination(ContextMenu menu, string label, Action open) { Item(menu, label, open); return (MenuItem)menu.Items[menu.Items.Count - 1]; }
    /// <summary>
    /// Marks the active thread as changed on this device. The first mark keeps the server copy it
    /// started from (JSON null when the server has none) as the baseline a later sync writes over.
    /// </summary>
    private void Pending() {
        var pending = (JObject)state["pending"]; var id = (string)active["id"];
        if (pending.Property(id) == null) pending[id] = remote[id]?.DeepClone() ?? JValue.CreateNull();
    }
    /// <summary>
    /// Loads the profile of the account now signed in. A guest draft moves along: it is claimed
    /// while the guest profile is still loaded and received once the account's profile is.
    /// </summary>
    private void LoadOwnerProfile(string owner) {
        if (owner != "" && profile == "guest") ClaimGuestDraft(owner);
        LoadProfile(owner == "" ? "guest" : owner);
        if (owner != "") ReceiveGuestDrafts(owner);
    }
}
