/*
 * The application log of the new UI. Program.cs hands it the engine's TLogger output through
 * TLogger.mSetExternalLogHandler; every entry is kept in a bounded in-memory tail for the log
 * screens, appended to a daily file in LogFolder and announced through IAppEvents.LogEmitted.
 * Errors are counted until the operator marks them read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Events;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;

namespace BridaVio.Futures.Integration.SystemOps
{
    public sealed class LogTailAdapter : IApplicationLogService
    {
        private const int MaxEntries = 5000;

        private readonly IAppEvents _events;
        /// <summary>
        /// An oldest-first tail capped at MaxEntries. A LinkedList lets Emit drop the oldest entry
        /// in constant time once the cap is passed.
        /// </summary>
        private readonly LinkedList<ApplicationLogEntry> _entries = new LinkedList<ApplicationLogEntry>();
        /// <summary>
        /// Guards the tail, the error count and the file append.
        /// </summary>
        private readonly object _lock = new object();
        private int _unreadErrors;

        public LogTailAdapter(IAppEvents events)
        {
            _events = events ?? throw new ArgumentNullException(nameof(events));
            LogFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BridaVio",
                "Futures",
                "Logs");
            // The folder is created once here, and a failure to create it throws from the
            // constructor.
            Directory.CreateDirectory(LogFolder);
        }

        public string LogFolder { get; private set; }

        public int UnreadErrors
        {
            get { lock (_lock) { return _unreadErrors; } }
        }

        public IReadOnlyList<ApplicationLogEntry> GetRecent(int maxEntries)
        {
            lock (_lock)
            {
                // Returns a copy of the newest maxEntries in time order: with 5000 held and
                // maxEntries 100 it skips 4900. A count of zero or less gives an empty list.
                return _entries.Skip(Math.Max(0, _entries.Count - Math.Max(0, maxEntries))).ToList();
            }
        }

        public void MarkErrorsRead()
        {
            lock (_lock) { _unreadErrors = 0; }
        }

        public void Clear()
        {
            lock (_lock)
            {
                // Only the in-memory tail and the count are reset; the daily files stay.
                _entries.Clear();
                _unreadErrors = 0;
            }
        }

        public void Emit(LogChannel channel, string message)
        {
            var entry = new ApplicationLogEntry { TimeUtc = DateTime.UtcNow, Channel = channel, Message = message ?? "" };

            lock (_lock)
            {
                _entries.AddLast(entry);
                while (_entries.Count > MaxEntries) _entries.RemoveFirst();
                // Counts every error since the last MarkErrorsRead or Clear, with no upper limit.
                if (channel == LogChannel.Error) _unreadErrors++;

                try
                {
                    // The file is named from the entry's UTC date, so files roll over at midnight
                    // UTC. Writing inside the lock keeps lines from concurrent Emit calls whole.
                    // An IOException drops only the file copy; the entry stays in memory and is
                    // still raised.
                    File.AppendAllText(
                        Path.Combine(LogFolder, "futures-" + entry.TimeUtc.ToString("yyyyMMdd") + ".log"),
                        entry.TimeUtc.ToString("yyyy-MM-dd ") + entry + Environment.NewLine);
                }
                catch (IOException)
                {
                }
            }

            // Raised after the lock is released, so slow handlers do not hold up other threads
            // that log.
            _events.RaiseLog(entry);
        }
    }
}
