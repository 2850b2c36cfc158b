/*
 * Checks for an update, which may come back null, downloads and installs one while reporting int
 * progress, and returns a history of string and DateTime pairs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Core.Interfaces
{
    public interface IUpdateService
    {
        Task<UpdateInfo?> CheckForUpdatesAsync();
        Task DownloadAndInstallAsync(UpdateInfo update, IProgress<int> progress);
        Task<IReadOnlyList<KeyValuePair<string, DateTime>>> GetHistoryAsync();
    }
}
