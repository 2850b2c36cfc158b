namespace BridaVio.Futures.Core.Enums;

public enum SchedulerState { Stopped, Running, Paused }
public enum ConnectionState { Disconnected, Connecting, Connected, Error }
public enum FuturesSide { Long, Short }
public enum GateResult { Pass, Fail }
public enum LicenseStatus { Invalid, Pending, Trial, Valid, Expired }
public enum ThemeMode { Dark, Light }
public enum LogChannel { Info, Warning, Error, Signal, Execution, Binance, Ml, Liquidation }

public enum PerspectiveMode
{
    Bot,
    Binance,
}

/// <summary>Current prospector processing stage. This is workflow state, not a long-lived trade outcome.</summary>
public enum SignalStatus { Pending, Closed, Expired, Cancelled }

/// <summary>Final advisory outcome, retained separately from execution status for auditability.</summary>
public enum SignalOutcome { Unknown, Win, Loss }
public enum ExitReason { None, TakeProfit, StopLoss, ManualClose, Liquidation, CloseBySync, Other }
public enum IncomeType { RealizedPnl, Commission, Funding }
