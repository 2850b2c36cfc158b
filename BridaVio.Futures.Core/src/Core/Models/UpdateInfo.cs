/*
 * Pairs current and available version strings, with download and changelog details.
 */
using System;

namespace BridaVio.Futures.Core.Models;

public class UpdateInfo
{
    public string? CurrentVersion { get; set; }

    public string? AvailableVersion { get; set; }

    public string? DownloadUrl { get; set; }

    public DateTime? ReleasedOn { get; set; }

    public string[]? Changelog { get; set; }

    /// <summary>
    /// Plain string inequality, not version ordering: available "1.3" over current "1.2" is true,
    /// "1.1" over "1.2" is also true, and a null CurrentVersion makes any non-empty
    /// AvailableVersion true.
    /// </summary>
    public bool UpdateAvailable =>
        !string.IsNullOrEmpty(AvailableVersion) && AvailableVersion != CurrentVersion;
}
