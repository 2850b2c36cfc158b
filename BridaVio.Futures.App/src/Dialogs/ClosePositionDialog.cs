/*
 * Confirms closing one position at market. The constructor gets the estimated PnL at the given
 * mark price from RiskCalculator, fills the summary labels, and keeps Close position disabled
 * until the acknowledgement is checked. The caller reads DialogResult, where OK means confirmed.
 */
using System.Windows.Forms;
using BridaVio.Futures.Core.Analytics;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Theme;
using BridaVio.Futures.UI.Shell;

namespace BridaVio.Futures.App.Dialogs;

/// <summary>
/// Explicit confirmation listing exactly what closes and the estimated outcome.
/// The acknowledgement checkbox must be checked before Close position enables.
/// </summary>
public partial class ClosePositionDialog : Form
{
    public ClosePositionDialog(FuturesPosition pos, decimal mark)
    {
        InitializeComponent();
        decimal pnl = RiskCalculator.ClosePnl(pos, mark);
        lblTitle.Text = $"Close {pos.Symbol} {pos.Side.ToString().ToUpperInvariant()} at market?";
        lblBody.Text = "A market order closes the whole position on Binance Futures. Estimates only.";

        // Quantity is labelled with the base asset of pos.Symbol, at full precision.
        lblLines.Text =
            $"Quantity    {pos.Quantity:0.############} {BaseAsset(pos.Symbol)}\r\n" +
            $"Entry       {Theme.Money(pos.EntryPrice, false, 2)}\r\n" +
            $"Mark        {Theme.Money(mark, false, 2)}\r\n" +
            $"Margin      {Theme.Money(pos.Margin, false, 2)} USDT\r\n" +
            $"Order       {pos.EntryOrderId}";
        lblMaxLoss.Text = $"Estimated realized PnL {Theme.Money(pnl, true, 2)} USDT";
        // A PnL of exactly zero gets the positive tag.
        lblMaxLoss.Tag = pnl >= 0 ? "positive-semibold" : "negative-semibold";
        chkUnderstand.Text = "I understand this closes a real position";
        chkUnderstand.CheckedChanged += (_, _) => btnOk.Enabled = chkUnderstand.Checked;

        btnOk.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
        btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        // The theme is applied last, after every text and tag above has been set.
        ThemeCascade.Apply(this);
    }

    internal static string BaseAsset(string symbol) =>
        symbol?.EndsWith("USDT", System.StringComparison.Ordinal) == true && symbol.Length > 4
            ? symbol.Substring(0, symbol.Length - 4)
            : symbol;
}
