/*
 * Declares a hub for app-wide notifications: each of the thirteen events is paired with a Raise
 * method that takes the same payload type. Code that changes state calls the Raise method, and
 * listeners subscribe to the matching event without referencing each other.
 */
using System;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Core.Events;

public interface IAppEvents
{
    event EventHandler<SchedulerState>? SchedulerStateChanged;
    event EventHandler<bool>? AutoExecuteChanged;
    event EventHandler<ConnectionState>? BinanceConnectionChanged;
    event EventHandler<ConnectionState>? EngineConnectionChanged;
    /// <summary>
    /// PriceTick and BalanceChanged both carry a bare decimal, so a handler knows its meaning only
    /// from the event it is attached to.
    /// </summary>
    event EventHandler<decimal>? PriceTick;
    event EventHandler<decimal>? BalanceChanged;
    event EventHandler<FuturesPosition>? PositionChanged;
    event EventHandler<ApplicationLogEntry>? LogEmitted;
    event EventHandler<ThemeMode>? ThemeChanged;
    event EventHandler<bool>? DailyPauseTriggered;
    event EventHandler<BotRuntimeStatus>? RuntimeStatusChanged;
    event EventHandler<TradingSettings>? SettingsChanged;
    event EventHandler<LicenseInfo>? LicenseChanged;

    void RaiseSchedulerState(SchedulerState state);
    void RaiseAutoExecute(bool on);
    void RaiseBinanceConnection(ConnectionState state);
    void RaiseEngineConnection(ConnectionState state);
    void RaisePriceTick(decimal price);
    void RaiseBalance(decimal balance);
    void RaisePosition(FuturesPosition position);
    void RaiseLog(ApplicationLogEntry entry);
    void RaiseTheme(ThemeMode mode);
    void RaiseDailyPause(bool triggered);
    void RaiseRuntimeStatus(BotRuntimeStatus status);
    void RaiseSettings(TradingSettings settings);
    void RaiseLicense(LicenseInfo license);
}
