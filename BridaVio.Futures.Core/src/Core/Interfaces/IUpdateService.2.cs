/*
 * Declares checking for an update, downloading and installing it with integer progress reports,
 * and reading a history of string and date pairs.
 */
using BridaVio.Futures.Core.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BridaVio.Futures.Core.Interfaces;

public interface IUpdateService
{
    Task<UpdateInfo> CheckForUpdatesAsync();
    Task DownloadAndInstallAsync(UpdateInfo update, IProgress<int> progress);
    Task<IReadOnlyList<KeyValuePair<string, System.DateTime>>> GetHistoryAsync();
}
