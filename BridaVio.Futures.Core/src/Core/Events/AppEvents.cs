/*
 * Serves as one shared event hub: each Raise method fires its matching event synchronously on the
 * caller's thread, with this instance as the sender. If no handler is subscribed, nothing happens.
 * If a handler throws, the exception reaches the caller of Raise and any later handlers on that
 * event do not run. No state is kept besides the subscriber lists, so a late subscriber never sees
 * values raised before it joined.
 */
using System;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Core.Events
{
    /// <summary>
    /// Publishers depend on the Raise methods and listeners subscribe to the events, so neither
    /// side holds a reference to the other.
    /// </summary>
    public sealed class AppEvents : IAppEvents
    {
        public event EventHandler<SchedulerState>? SchedulerStateChanged;
        public event EventHandler<bool>? AutoExecuteChanged;
        public event EventHandler<ConnectionState>? BinanceConnectionChanged;
        public event EventHandler<ConnectionState>? EngineConnectionChanged;
        /// <summary>
        /// Carries only the bare price, so a handler that needs the symbol or the time must get it
        /// elsewhere.
        /// </summary>
        public event EventHandler<decimal>? PriceTick;
        public event EventHandler<decimal>? BalanceChanged;
        public event EventHandler<FuturesPosition>? PositionChanged;
        public event EventHandler<ApplicationLogEntry>? LogEmitted;
        public event EventHandler<ThemeMode>? ThemeChanged;
        public event EventHandler<bool>? DailyPauseTriggered;
        public event EventHandler<BotRuntimeStatus>? RuntimeStatusChanged;
        public event EventHandler<TradingSettings>? SettingsChanged;
        public event EventHandler<LicenseInfo>? LicenseChanged;

        /// <summary>
        /// Every Raise method uses the same pattern: ?.Invoke reads the delegate once, so a handler
        /// that unsubscribes on another thread cannot leave a null between the check and the call.
        /// </summary>
        public void RaiseSchedulerState(SchedulerState state) => SchedulerStateChanged?.Invoke(this, state);

        public void RaiseAutoExecute(bool on) => AutoExecuteChanged?.Invoke(this, on);

        public void RaiseBinanceConnection(ConnectionState state) => BinanceConnectionChanged?.Invoke(this, state);

        public void RaiseEngineConnection(ConnectionState state) => EngineConnectionChanged?.Invoke(this, state);

        public void RaisePriceTick(decimal price) => PriceTick?.Invoke(this, price);

        public void RaiseBalance(decimal balance) => BalanceChanged?.Invoke(this, balance);

        public void RaisePosition(FuturesPosition position) => PositionChanged?.Invoke(this, position);

        public void RaiseLog(ApplicationLogEntry entry) => LogEmitted?.Invoke(this, entry);

        public void RaiseTheme(ThemeMode mode) => ThemeChanged?.Invoke(this, mode);

        public void RaiseDailyPause(bool triggered) => DailyPauseTriggered?.Invoke(this, triggered);

        public void RaiseRuntimeStatus(BotRuntimeStatus status) => RuntimeStatusChanged?.Invoke(this, status);

        public void RaiseSettings(TradingSettings settings) => SettingsChanged?.Invoke(this, settings);

        public void RaiseLicense(LicenseInfo license) => LicenseChanged?.Invoke(this, license);
    }
}
