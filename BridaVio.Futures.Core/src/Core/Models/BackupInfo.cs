/*
 * Holds a backup's UTC time, optional path and size in bytes.
 */
using System;

namespace BridaVio.Futures.Core.Models;

public class BackupInfo
{
    public DateTime TimeUtc { get; set; }

    public string? Path { get; set; }

    public long SizeBytes { get; set; }
}
