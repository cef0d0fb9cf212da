/*
 * Turns each connection result string into a coloured row for the dialog's list. Each string is
 * split at its first ": " into a host and a message. The message's opening words pick a status,
 * and the status picks a symbol and two colours. The dialog is also shrunk to fit the screen's
 * work area.
 */
using System.Windows;

namespace TorlaRa;

public partial class ConnectionsDialog
{
    public ConnectionsDialog(Window owner, IReadOnlyList<string> results)
    {
        Owner = owner;
        InitializeComponent();
        // Runs after InitializeComponent so the size from the markup is known, then keeps a
        // 40-pixel margin inside the work area.
        Width = Math.Min(Width, SystemParameters.WorkArea.Width - 40);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 40);
        Connections.ItemsSource = results.Select(result =>
        {
            var index = result.IndexOf(": ", StringComparison.Ordinal);
            // A string without ": " is shown under the host "TorlaRa" with the whole string as its
            // message, and is marked Error unless it starts with "not detected.".
            var host = index < 0 ? "TorlaRa" : result[..index];
            var message = index < 0 ? result : result[(index + 2)..];
            var status = "Attention";
            if (message.StartsWith("not detected.", StringComparison.Ordinal)) status = "Not detected";
            else if (message.StartsWith("could not connect", StringComparison.Ordinal) || index < 0) status = "Error";
            else if (message.StartsWith("TorlaRa is disabled", StringComparison.Ordinal)) status = "Disabled";
            else if (message.StartsWith("TorlaRa was removed", StringComparison.Ordinal)) status = "Removed";
            else if (message.Contains("preserved", StringComparison.Ordinal)) status = "Customized";
            else if (message.StartsWith("Bundled executable and database verified.", StringComparison.Ordinal)) status = "Verified";
            else if (message.StartsWith("TorlaRa connected", StringComparison.Ordinal)) status = "Configured";
            var ok = status is "Verified" or "Configured";
            return new ConnectionRow(host, status, message,
                ok ? "✓" : status == "Error" ? "✕" : "!",
                ok ? "#E6F4EB" : status == "Error" ? "#FCEBEC" : "#FFF3D6",
                ok ? "#237345" : status == "Error" ? "#AE3039" : "#8A5A0A");
        }).ToArray();
    }
    private void CloseClick(object sender, RoutedEventArgs e) => Close();
    private sealed record ConnectionRow(string Host, string Status, string Detail, string Symbol, string Background, string Foreground);
}
