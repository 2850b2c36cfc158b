/*
 * Holds the settings a runtime host reads: a license file path, a callback returning current
 * TradingSettings, a version label defaulting to "unknown", and two startup switches that default
 * to true.
 */
using System;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Models;
using MeldaNo.Logger;

namespace BridaVio.Futures.Integration.RuntimeHost
{
    public sealed class RenlevexRuntimeOptions
    {
        public string CurrentLicenseFile { get; set; }
        public Func<TradingSettings> SettingsProvider { get; set; }

        public string CurrentVersion { get; set; } = "unknown";

        public bool TestBinanceConnectionOnStartup { get; set; } = true;
        public bool RestoreLegacyBotState { get; set; } = true;
    }
}
