/*
 * Lets the operator place a one-off buy or sell. A modal dialog collects a positive quantity, and
 * the order is then sent as a USD amount (quantity times price) with a fixed number of retries. In
 * simulation mode no order is sent and the first attempt counts as filled. Only after success is
 * the controller's PriceTracker balance adjusted and a buy or sell event recorded. Each public
 * method returns success, USD value and filled quantity, and returns (false, 0, 0) on any abort.
 */
using MeldaNo.Logger;
using System;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GallaVia
{
internal class TBuySellAdHocHelper
{
	/// <summary>
	/// Returns true only when the dialog closes with OK after a successful parse, so Escape, Cancel
	/// or closing the window all yield false with qty at zero.
	/// </summary>
	private static bool TryPromptForQuantity(string caption, IWin32Window owner, string symbol, decimal price, out decimal qty)
	{
		qty = default(decimal);
		decimal enteredQty;
		using (Form form = new Form())
		{
			using (Label label = new Label())
			{
				using (TextBox textBox = new TextBox())
				{
					using (Button okButton = new Button())
					{
						using (Button cancelButton = new Button())
						{
							form.Text = "Enter Quantity";
							form.FormBorderStyle = FormBorderStyle.FixedDialog;
							form.StartPosition = FormStartPosition.CenterParent;
							form.ClientSize = new Size(360, 140);
							form.MaximizeBox = false;
							form.MinimizeBox = false;
							form.ShowInTaskbar = false;
							label.AutoSize = true;
							label.Text = string.Format("{0} quantity for {1}\r\n\n\nPrice: {2:F4}\r\n\n\nEnter amount (e.g. 0.005):", caption, symbol, price);
							label.Left = 12;
							label.Top = 10;
							textBox.Left = 180;
							textBox.Top = label.Bottom + label.Height + 25;
							textBox.Width = 75;
							// Pre-fills 0.001 and selects it, so typing replaces the default.
							textBox.Text = "0.001";
							textBox.SelectAll();
							okButton.Text = "OK";
							okButton.Left = 170;
							okButton.Top = textBox.Bottom + 12;
							okButton.Width = 75;
							cancelButton.Text = "Cancel";
							cancelButton.Left = okButton.Right + 8;
							cancelButton.Top = okButton.Top;
							cancelButton.Width = 75;
							form.AcceptButton = okButton;
							form.CancelButton = cancelButton;
							okButton.DialogResult = DialogResult.OK;
							cancelButton.DialogResult = DialogResult.Cancel;
							form.Controls.Add(label);
							form.Controls.Add(textBox);
							form.Controls.Add(okButton);
							form.Controls.Add(cancelButton);
							enteredQty = default(decimal);
							bool validated = false;
							okButton.Click += delegate(object s, EventArgs e)
							{
								decimal parsedQty;
								// Accepts a comma as the decimal separator and parses with the
								// invariant culture, so "0,005" and "0.005" both give 0.005.
								if (!decimal.TryParse(textBox.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out parsedQty) || parsedQty <= 0m)
								{
									MessageBox.Show(form, "Please enter a valid positive number.", "Invalid quantity", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
									// Clearing DialogResult here overrides the OK button's preset
									// result, which keeps the dialog open for another entry.
									form.DialogResult = DialogResult.None;
									return;
								}
								enteredQty = parsedQty;
								validated = true;
							};
							// Both checks are needed: OK alone could close the dialog without a
							// validated value.
							if ((owner != null ? form.ShowDialog(owner) : form.ShowDialog()) == DialogResult.OK && validated)
							{
								qty = enteredQty;
								return true;
							}
							return false;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Aborts before prompting when the price is not positive. A retryCount of zero or less makes
	/// no attempt and returns failure.
	/// </summary>
	public static async Task<ValueTuple<bool, decimal, decimal>> mAdhocPromptAndBuyAsync(TBotController btc, IWin32Window owner, string symbol, decimal price, bool vSimMode = false, int retryCount = 3, int delayMs = 2000, decimal costBasisHint = default(decimal))
	{
		if (price <= 0m)
		{
			TLogger.mLog("⚠ Adhoc buy aborted: invalid price.");
			return new ValueTuple<bool, decimal, decimal>(false, 0m, 0m);
		}
		decimal userQty;
		if (!TBuySellAdHocHelper.TryPromptForQuantity("Buy adhoc", owner, symbol, price, out userQty))
		{
			return new ValueTuple<bool, decimal, decimal>(false, 0m, 0m);
		}
		// The order is sized in USD rounded to cents; for example, 0.005 at 64321.5 gives
		// 321.6075, which is sent as 321.61.
		decimal amountUsd = Math.Round(userQty * price, 2, MidpointRounding.AwayFromZero);
		bool success = false;
		decimal filledQty = 0m;
		// A false result and a thrown exception are retried the same way, each after delayMs,
		// including after the last attempt.
		for (int attempt = 1; attempt <= retryCount; attempt++)
		{
			try
			{
				if (!vSimMode)
				{
					success = await btc.mBuy(symbol, amountUsd, costBasisHint);
					if (success)
					{
						filledQty = userQty;
					}
				}
				else
				{
					// Simulation skips the exchange call, yet the balance and buy event below are
					// still updated.
					success = true;
					filledQty = userQty;
				}
			}
			catch (Exception ex)
			{
				TLogger.mLog(string.Format("Attempt {0}: Exception on buy: {1}", attempt, ex.Message));
				await Task.Delay(delayMs);
				continue;
			}
			if (success)
			{
				break;
			}
			TLogger.mLog(string.Format("Attempt {0}: Buy failed. Retrying...", attempt));
			await Task.Delay(delayMs);
		}
		if (!success)
		{
			return new ValueTuple<bool, decimal, decimal>(false, 0m, 0m);
		}
		// The recorded cost uses the entered quantity at eight decimals (321.6075 in the example
		// above), not the cent-rounded amount that was sent.
		decimal cost = Math.Round(filledQty * price, 8, MidpointRounding.AwayFromZero);
		btc.PriceTracker.CurrentBalance -= cost;
		btc.PriceTracker.mAddBuyEvent(price, cost);
		return new ValueTuple<bool, decimal, decimal>(true, cost, filledQty);
	}

	/// <summary>
	/// Mirrors the buy flow, except that a fill adds the notional to the balance and records a sell
	/// event.
	/// </summary>
	public static async Task<ValueTuple<bool, decimal, decimal>> mAdhocPromptAndSellByNotionalAsync(TBotController btc, IWin32Window owner, string symbol, decimal price, bool vSimMode = false, int retryCount = 3, int delayMs = 2000, decimal costBasisHint = default(decimal))
	{
		if (price <= 0m)
		{
			TLogger.mLog("⚠ Adhoc sell aborted: invalid price.");
			return new ValueTuple<bool, decimal, decimal>(false, 0m, 0m);
		}
		decimal userQty;
		if (!TBuySellAdHocHelper.TryPromptForQuantity("Sell adhoc", owner, symbol, price, out userQty))
		{
			return new ValueTuple<bool, decimal, decimal>(false, 0m, 0m);
		}
		decimal amountUsd = Math.Round(userQty * price, 2, MidpointRounding.AwayFromZero);
		bool success = false;
		decimal filledQty = 0m;
		for (int attempt = 1; attempt <= retryCount; attempt++)
		{
			try
			{
				if (!vSimMode)
				{
					success = await btc.mSell(symbol, amountUsd, costBasisHint);
					if (success)
					{
						filledQty = userQty;
					}
				}
				else
				{
					success = true;
					filledQty = userQty;
				}
			}
			catch (Exception ex)
			{
				TLogger.mLog(string.Format("Attempt {0}: Exception on sell: {1}", attempt, ex.Message));
				await Task.Delay(delayMs);
				continue;
			}
			if (success)
			{
				break;
			}
			TLogger.mLog(string.Format("Attempt {0}: Sell failed. Retrying...", attempt));
			await Task.Delay(delayMs);
		}
		if (!success)
		{
			return new ValueTuple<bool, decimal, decimal>(false, 0m, 0m);
		}
		decimal notionalUsd = Math.Round(filledQty * price, 8, MidpointRounding.AwayFromZero);
		// Credits the balance with the quantity times price at eight decimals, the reverse of the
		// buy path's debit.
		btc.PriceTracker.CurrentBalance += notionalUsd;
		btc.PriceTracker.mAddSellEvent(price, notionalUsd);
		return new ValueTuple<bool, decimal, decimal>(true, notionalUsd, filledQty);
	}
}
}
