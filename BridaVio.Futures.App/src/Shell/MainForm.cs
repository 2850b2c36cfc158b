/*
 * Main trading window: it lays out a status rail, notice strip, navigation rail, screen host and
 * log strip, and connects them to the services taken from the provider. The constructor wires
 * control events to scheduler, theme and navigation actions, and wires application events to UI
 * updates that pass through Ui so they run on the UI thread. On Load, InitialLoadAsync fills the
 * rails from current state, opens the dashboard, tests the Binance connection and starts the
 * scheduler if it is stopped. Message-channel and update-check events show toasts or dialogs, and
 * their handlers are detached when the form closes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using BridaVio.Futures.App.Dialogs;
using BridaVio.Futures.App.Screens;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Events;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.Core.Models.MessageChannel;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Integration.Updates;
using BridaVio.Futures.UI.Shell;
using BridaVio.Futures.UI.Theme;
using MeldaNo.Logger;
using System.Collections.Generic;

namespace BridaVio.Futures.App.Shell;

public class MainForm : Form
{
	/// <summary>
	/// Kept so it can be handed to screenHost, which uses it when creating screens.
	/// </summary>
	private readonly IServiceProvider _services;

	private readonly IAppEvents _events;

	private readonly ITradingScheduler _scheduler;

	private readonly ITradingSettingsService _settings;

	private readonly IPositionTracker _positions;

	private readonly IRuntimeStatusService _runtime;

	private readonly ILicenseService _license;

	private readonly IUserProfileService _profile;

	private readonly IBinanceTradingService _binance;

	private readonly IApplicationLogService _log;

	private readonly ThemeManager _theme;

	private readonly IRenlevexMessageChannelService _messageProcessor;

	/// <summary>
	/// Not readonly because DetachUpdateScheduler clears it after unsubscribing.
	/// </summary>
	private RenlevexUpdateCheckScheduler _updateCheckScheduler;

	private IContainer components;

	private ScreenHost screenHost;

	private NavRail navRail;

	private LogStrip logStrip;

	private NoticeStrip noticeStrip;

	private StatusRail statusRail;

	public MainForm()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Removes both message-channel subscriptions made in the constructor and does nothing when no
	/// processor was supplied.
	/// </summary>
	private void mClearMessageChannelEventHandlers()
	{
		if (_messageProcessor != null)
		{
			_messageProcessor.AdvisoryReceived -= MessageChannelProcessor_AdvisoryReceived;
			_messageProcessor.TradingControlChanged -= MessageChannelProcessor_TradingControlChanged;
		}
	}

	/// <summary>
	/// Chains to the parameterless constructor so InitializeComponent has created every child
	/// control before this body subscribes to their events.
	/// </summary>
	public MainForm(IServiceProvider services, IRenlevexMessageChannelService vMsgProcessor, RenlevexUpdateCheckScheduler updatecheckerscheduler)
		: this()
	{
		// Fallback version used when reading the assembly version throws, for example when Version
		// is null; the result is written into the current settings.
		string version = "1.0.0";
		try
		{
			version = typeof(Program).Assembly.GetName().Version.ToString();
		}
		catch
		{
		}
		if (updatecheckerscheduler != null)
		{
			_updateCheckScheduler = updatecheckerscheduler;
			_updateCheckScheduler.UpdateAvailable += Updatecheckerscheduler_UpdateAvailable;
		}
		_messageProcessor = vMsgProcessor;
		if (_messageProcessor != null)
		{
			_messageProcessor.AdvisoryReceived += MessageChannelProcessor_AdvisoryReceived;
			_messageProcessor.TradingControlChanged += MessageChannelProcessor_TradingControlChanged;
		}
		_services = services;
		// GetService returns null for an unregistered type, and _events, _scheduler, _settings and
		// _theme are used later in this constructor or in the handlers it wires, so those services
		// must be registered.
		_events = (IAppEvents)services.GetService(typeof(IAppEvents));
		_scheduler = (ITradingScheduler)services.GetService(typeof(ITradingScheduler));
		_settings = (ITradingSettingsService)services.GetService(typeof(ITradingSettingsService));
		_settings.Current.CurrentVersion = version;
		_positions = (IPositionTracker)services.GetService(typeof(IPositionTracker));
		_runtime = (IRuntimeStatusService)services.GetService(typeof(IRuntimeStatusService));
		_license = (ILicenseService)services.GetService(typeof(ILicenseService));
		_profile = (IUserProfileService)services.GetService(typeof(IUserProfileService));
		_binance = (IBinanceTradingService)services.GetService(typeof(IBinanceTradingService));
		_log = (IApplicationLogService)services.GetService(typeof(IApplicationLogService));
		_theme = (ThemeManager)services.GetService(typeof(ThemeManager));
		// Unlike the _events handlers below, this subscription calls statusRail directly rather
		// than going through Ui.
		_scheduler.BalanceUpdated += _scheduler_BalanceUpdated;
		screenHost.Services = services;
		navRail.NavigateRequested += delegate(object s, Type t)
		{
			screenHost.Navigate(t);
		};
		// Each navigation highlights the matching rail entry and re-applies the theme to the
		// screen that is now shown.
		screenHost.Navigated += delegate(object s, Type t)
		{
			navRail.SetActive(t);
			ScreenBase current = screenHost.Current;
			if (current != null)
			{
				ThemeCascade.Apply(current);
			}
		};
		statusRail.autoExecuteSwitch.ToggleRequested += delegate
		{
			OnAutoExecuteToggleRequested();
		};
		statusRail.schedulerSegment.PauseClicked += delegate
		{
			_scheduler.Pause();
		};
		statusRail.schedulerSegment.ResumeClicked += delegate
		{
			_scheduler.Resume();
		};
		statusRail.schedulerSegment.StartClicked += delegate
		{
			_scheduler.Start();
		};
		statusRail.schedulerSegment.StopClicked += delegate
		{
			OnStopRequested();
		};
		statusRail.btnTheme.Click += delegate
		{
			_theme.Toggle();
		};
		statusRail.btnCollapseLogs.Click += delegate
		{
			logStrip.Toggle();
		};
		logStrip.ExpandedChanged += delegate
		{
			statusRail.SetLogsExpanded(logStrip.Expanded);
		};
		// These handlers can be raised on any thread, so each one goes through Ui. Updates that
		// arrive before the handle exists are dropped, and InitialLoadAsync reads the current
		// state to cover that gap.
		_events.SchedulerStateChanged += delegate(object s, SchedulerState st)
		{
			Ui(delegate
			{
				statusRail.schedulerSegment.State = st;
			});
		};
		_events.AutoExecuteChanged += delegate(object s, bool on)
		{
			Ui(delegate
			{
				statusRail.autoExecuteSwitch.IsOn = on;
				noticeStrip.AutoExecuteOn = on;
			});
		};
		_events.BinanceConnectionChanged += delegate(object s, ConnectionState st)
		{
			Ui(delegate
			{
				statusRail.csBinance.State = st;
			});
		};
		_events.EngineConnectionChanged += delegate(object s, ConnectionState st)
		{
			Ui(delegate
			{
				statusRail.csEngine.State = st;
			});
		};
		_events.PriceTick += delegate(object s, decimal p)
		{
			Ui(delegate
			{
				statusRail.SetPrice(p);
			});
		};
		_events.BalanceChanged += delegate(object s, decimal b)
		{
			Ui(delegate
			{
				statusRail.SetBalance(b);
			});
		};
		_events.LogEmitted += delegate(object s, ApplicationLogEntry e)
		{
			Ui(delegate
			{
				logStrip.Append(e);
			});
		};
		_events.LicenseChanged += delegate(object s, LicenseInfo l)
		{
			Ui(delegate
			{
				statusRail.SetLicense(l.Status, l.DaysRemaining);
			});
		};
		// Only the visible screen is re-themed straight away; every other screen is flagged
		// ThemeStale, and the Navigated handler re-applies the theme when one is shown.
		_events.ThemeChanged += delegate(object s, ThemeMode m)
		{
			Ui(delegate
			{
				statusRail.SetThemeGlyph(m);
				ScreenBase current = screenHost.Current;
				foreach (ScreenBase screen in screenHost.Screens)
				{
					screen.ThemeStale = screen != current;
				}
				ThemeCascade.Apply(statusRail);
				ThemeCascade.Apply(noticeStrip);
				ThemeCascade.Apply(navRail);
				ThemeCascade.Apply(logStrip);
				BackColor = Theme.Current.BgApp;
				screenHost.BackColor = Theme.Current.BgApp;
				if (screenHost.Current != null)
				{
					ThemeCascade.Apply(screenHost.Current);
				}
			});
		};
		// An async lambda on Load; InitialLoadAsync catches failures from its awaited steps and
		// logs them.
		Load += async delegate
		{
			await InitialLoadAsync();
		};
	}

	private void _scheduler_BalanceUpdated(decimal obj)
	{
		statusRail.SetBalance(obj);
	}

	/// <summary>
	/// Re-posts itself to the UI thread when needed. It opens the updates screen only when the
	/// dialog returns OK and a download was requested, and it ignores a null info.
	/// </summary>
	private void Updatecheckerscheduler_UpdateAvailable(UpdateInfo info)
	{
		if (info != null)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new Action<UpdateInfo>(Updatecheckerscheduler_UpdateAvailable), new object[1] { info });
			}
			else
			{
				using (UpdateAvailableDialog updateAvailableDialog = new UpdateAvailableDialog(info.CurrentVersion, info.AvailableVersion))
				{
					if (updateAvailableDialog.ShowDialog(this) != DialogResult.OK || !updateAvailableDialog.DownloadRequested)
					{
						return;
					}
				}
				screenHost.Navigate(typeof(UpdatesScreen));
			}
		}
	}

	/// <summary>
	/// Unsubscribes and clears the field, so a second call does nothing.
	/// </summary>
	private void DetachUpdateScheduler()
	{
		if (_updateCheckScheduler != null)
		{
			_updateCheckScheduler.UpdateAvailable -= Updatecheckerscheduler_UpdateAvailable;
			_updateCheckScheduler = null;
		}
	}

	/// <summary>
	/// Shows a toast only when the payload asks for it. A non-blank Reason replaces the default
	/// text; for example, AllowNewTrades false with a blank Reason gives the title "New Trade
	/// Entries Paused" and the default paused message, displayed for 12 seconds.
	/// </summary>
	public void MessageChannelProcessor_TradingControlChanged(RenlevexTradingControlPayload payload)
	{
		if (payload != null && payload.DisplayMessage)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new Action(delegate
				{
					MessageChannelProcessor_TradingControlChanged(payload);
				}));
			}
			else
			{
				RenlevexAdvisoryMessagePayload advisory = new RenlevexAdvisoryMessagePayload();
				advisory.Category = "Trading Control";
				advisory.Title = (payload.AllowNewTrades ? "Automatic Trading Enabled" : "New Trade Entries Paused");
				string reason = payload.Reason;
				string message;
				if (!string.IsNullOrWhiteSpace(reason))
				{
					message = payload.Reason;
				}
				else
				{
					message = (payload.AllowNewTrades ? "RENLEVEX has enabled automatic opening of new positions." : "RENLEVEX has temporarily disabled opening new positions. Existing positions will continue to be managed.");
				}
				advisory.Message = message;
				advisory.DisplaySeconds = 12;
				RenlevexNotificationToast renlevexNotificationToast = new RenlevexNotificationToast(advisory);
				renlevexNotificationToast.Show(this);
			}
		}
	}

	/// <summary>
	/// Detaches from the message channel, scheduler and update checker before the base close, so
	/// those publishers stop holding references to this form and stop raising events into it.
	/// </summary>
	protected override void OnFormClosed(FormClosedEventArgs e)
	{
		try
		{
			if (_messageProcessor != null)
			{
				mClearMessageChannelEventHandlers();
			}
		}
		catch
		{
		}
		if (_scheduler != null)
		{
			_scheduler.BalanceUpdated -= _scheduler_BalanceUpdated;
		}
		DetachUpdateScheduler();
		base.OnFormClosed(e);
	}

	/// <summary>
	/// A failure to build or show the toast is logged as an error, and a failure while logging is
	/// swallowed so the handler never throws.
	/// </summary>
	public void MessageChannelProcessor_AdvisoryReceived(RenlevexAdvisoryMessagePayload payload)
	{
		if (payload != null)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new Action(delegate
				{
					MessageChannelProcessor_AdvisoryReceived(payload);
				}));
			}
			else
			{
				try
				{
					RenlevexNotificationToast renlevexNotificationToast = new RenlevexNotificationToast(payload);
					renlevexNotificationToast.Show(this);
				}
				catch (Exception ex)
				{
					try
					{
						if (_log != null)
						{
							_log.Emit(LogChannel.Error, "[MessageChannel] Unable to display Notification: " + ex.Message);
						}
					}
					catch
					{
					}
				}
			}
		}
	}

	/// <summary>
	/// Drops the action when the form is disposed or has no handle yet, because BeginInvoke needs a
	/// handle. It runs the action inline when already on the UI thread.
	/// </summary>
	private void Ui(Action a)
	{
		if (!IsDisposed && IsHandleCreated)
		{
			if (InvokeRequired)
			{
				BeginInvoke(a);
			}
			else
			{
				a();
			}
		}
	}

	/// <summary>
	/// The synchronous part fills the rails from values already in memory. Then one try block
	/// covers the awaited calls, so a failure in status, license, profile, price or dashboard
	/// loading skips the remaining steps, including starting the scheduler.
	/// </summary>
	private async Task InitialLoadAsync()
	{
		ThemeCascade.Apply(this);
		statusRail.SetThemeGlyph(Theme.Mode);
		statusRail.SetDemo(_runtime.IsDemoMode);
		statusRail.SetVersion(_runtime.AppVersion);
		statusRail.schedulerSegment.State = _scheduler.State;
		statusRail.schedulerSegment.IntervalSeconds = _scheduler.IntervalSeconds;
		statusRail.autoExecuteSwitch.IsOn = _settings.Current.AutoExecute;
		noticeStrip.AutoExecuteOn = _settings.Current.AutoExecute;
		// Replays up to the 200 most recent entries so the strip shows history logged before the
		// window opened.
		foreach (ApplicationLogEntry recent in _log.GetRecent(200))
		{
			logStrip.Append(recent);
		}
		logStrip.SetErrors(_log.UnreadErrors);
		try
		{
			BotRuntimeStatus status = await _runtime.GetStatusAsync();
			statusRail.csBinance.State = status.Binance;
			statusRail.csEngine.State = status.Engine;
			LicenseInfo licenseInfo = await _license.GetLicenseInfoAsync();
			statusRail.SetLicense(licenseInfo.Status, licenseInfo.DaysRemaining);
			UserProfile userProfile = await _profile.GetProfileAsync();
			navRail.SetFooter(userProfile.Email, "Bot " + status.EngineVersion + " · Engine " + status.Model);
			statusRail.SetPrice(await _binance.GetPriceAsync("BTCUSDT"));
			// Navigate is expected to create the dashboard synchronously; if Current is not a
			// DashboardScreen, the throw sends control to the outer catch.
			screenHost.Navigate(typeof(DashboardScreen));
			DashboardScreen dashboard = screenHost.Current as DashboardScreen;
			if (dashboard == null)
			{
				throw new InvalidOperationException("DashboardScreen was not created.");
			}
			await dashboard.EnsureInitialLoadAsync();
			try
			{
				// A failed connection test is only logged here, so startup still goes on to the
				// scheduler check.
				await _binance.TestConnectionAsync();
				statusRail.csBinance.State = _binance.Connection;
			}
			catch (Exception ex)
			{
				TLogger.mLog("[NewUI] Startup Binance test failed: " + ex.Message);
			}
			// Only a stopped scheduler is started, so a paused one stays paused.
			if (_scheduler.State == SchedulerState.Stopped)
			{
				_scheduler.Start();
				_log.Emit(LogChannel.Info, "Scheduler started after Dashboard initial load.");
			}
		}
		catch (Exception ex2)
		{
			_log.Emit(LogChannel.Error, "Shell load: " + ex2);
		}
	}

	/// <summary>
	/// Turning auto-execute on needs confirmation, but turning it off does not. The switch is not
	/// changed here; it follows the AutoExecuteChanged event, which is raised only after the save
	/// succeeds.
	/// </summary>
	private void OnAutoExecuteToggleRequested()
	{
		bool turningOn = !_settings.Current.AutoExecute;
		if (turningOn)
		{
			using AutoExecuteConfirmDialog autoExecuteConfirmDialog = new AutoExecuteConfirmDialog();
			if (autoExecuteConfirmDialog.ShowDialog(this) != DialogResult.OK)
			{
				return;
			}
		}
		// Works on a clone so the current settings stay unchanged if the save fails.
		TradingSettings updated = _settings.Current.Clone();
		updated.AutoExecute = turningOn;
		_settings.SaveAsync(updated).ContinueWith(delegate(Task t)
		{
			if (t.IsFaulted)
			{
				_log.Emit(LogChannel.Error, "Auto Execute change failed: " + t.Exception.GetBaseException().Message);
			}
			else
			{
				_events.RaiseAutoExecute(turningOn);
				_log.Emit(LogChannel.Execution, "Auto Execute " + (turningOn ? "ON" : "OFF"));
			}
		});
	}

	/// <summary>
	/// Async void because it is called from a click handler. If reading positions fails, the dialog
	/// opens with null, and the scheduler stops only when the user confirms with OK.
	/// </summary>
	private async void OnStopRequested()
	{
		IReadOnlyList<FuturesPosition> open = null;
		try
		{
			open = await _positions.GetOpenPositionsAsync();
		}
		catch
		{
		}
		using (StopEngineDialog stopEngineDialog = new StopEngineDialog(open))
		{
			if (stopEngineDialog.ShowDialog(this) != DialogResult.OK)
			{
				return;
			}
		}
		_scheduler.Stop();
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	/// <summary>
	/// Controls are docked in reverse order of addition, so statusRail takes the top edge first,
	/// with noticeStrip below it, logStrip along the bottom and navRail on the left, and screenHost
	/// fills the space that remains.
	/// </summary>
	private void InitializeComponent()
	{
		screenHost = new ScreenHost();
		navRail = new NavRail();
		logStrip = new LogStrip();
		noticeStrip = new NoticeStrip();
		statusRail = new StatusRail();
		SuspendLayout();
		screenHost.Dock = DockStyle.Fill;
		screenHost.Location = new Point(232, 68);
		screenHost.Name = "screenHost";
		screenHost.Size = new Size(1208, 748);
		screenHost.TabIndex = 0;
		navRail.Dock = DockStyle.Left;
		navRail.Location = new Point(0, 68);
		navRail.Name = "navRail";
		navRail.Size = new Size(232, 748);
		navRail.TabIndex = 1;
		logStrip.Dock = DockStyle.Bottom;
		logStrip.Location = new Point(0, 816);
		logStrip.Name = "logStrip";
		logStrip.Size = new Size(1440, 28);
		logStrip.TabIndex = 2;
		noticeStrip.Dock = DockStyle.Top;
		noticeStrip.Location = new Point(0, 44);
		noticeStrip.Name = "noticeStrip";
		noticeStrip.Size = new Size(1440, 24);
		noticeStrip.TabIndex = 3;
		statusRail.Dock = DockStyle.Top;
		statusRail.Location = new Point(0, 0);
		statusRail.Name = "statusRail";
		statusRail.Size = new Size(1440, 44);
		statusRail.TabIndex = 4;
		AutoScaleDimensions = new SizeF(96f, 96f);
		AutoScaleMode = AutoScaleMode.Dpi;
		ClientSize = new Size(1440, 844);
		Controls.Add(screenHost);
		Controls.Add(navRail);
		Controls.Add(logStrip);
		Controls.Add(noticeStrip);
		Controls.Add(statusRail);
		MinimumSize = new Size(1280, 760);
		Name = "MainForm";
		StartPosition = FormStartPosition.CenterScreen;
		Text = "BridaVio Futures";
		ResumeLayout(false);
	}
}
