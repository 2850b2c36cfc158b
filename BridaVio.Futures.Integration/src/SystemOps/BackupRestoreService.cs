/*
 * Backs the SQLite database up into BackupFolder (the SQLite online backup, so a running WAL
 * database is copied whole) and records each backup in the Backups table. A restore is staged:
 * RestoreAsync checks the backup and places it beside the database as a pending restore, and
 * ApplyPendingRestore, which Program.cs runs before the database is opened, swaps it in.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Threading.Tasks;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.Data.Sqlite;
using MeldaNo.Logger;

namespace BridaVio.Futures.Integration.SystemOps
{
    public sealed class BackupRestoreService : IBackupRestoreService
    {
        private const string PendingSuffix = ".restore-pending";

        private readonly Db _db;
        private readonly BackupRepository _backups;

        public BackupRestoreService(Db db, BackupRepository backups)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _backups = backups ?? throw new ArgumentNullException(nameof(backups));
            BackupFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_db.Path)), "Backups");
        }

        public string BackupFolder { get; private set; }

        public Task<BackupInfo> BackupNowAsync()
        {
            return Task.Run(() =>
            {
                Directory.CreateDirectory(BackupFolder);
                var now = DateTime.UtcNow;
                var path = Path.Combine(BackupFolder, "renlevex-futures-" + now.ToString("yyyyMMdd-HHmmss") + ".kpvbak");

                using (var source = _db.Open())
                using (var target = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = path, Version = 3 }.ToString()))
                {
                    target.Open();
                    source.BackupDatabase(target, "main", "main", -1, null, 0);
                }

                var info = new BackupInfo { TimeUtc = now, Path = path, SizeBytes = new FileInfo(path).Length };
                _backups.Add(info);
                TLogger.mLog("[Backup] Database backed up to " + path);
                return info;
            });
        }

        public Task<IReadOnlyList<BackupInfo>> GetHistoryAsync()
        {
            return Task.Run(() => (IReadOnlyList<BackupInfo>)_backups.All());
        }

        public Task RestoreAsync(string backupPath)
        {
            return Task.Run(() =>
            {
                if (string.IsNullOrWhiteSpace(backupPath) || !File.Exists(backupPath))
                    throw new FileNotFoundException("Backup file not found.", backupPath);

                // A backup is a SQLite database holding the app's tables.
                using (var cn = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = backupPath, Version = 3, ReadOnly = true }.ToString()))
                using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @N", cn))
                {
                    cn.Open();
                    cmd.Parameters.AddWithValue("@N", "Backups");
                    if (Convert.ToInt64(cmd.ExecuteScalar()) == 0)
                        throw new InvalidDataException("The file is not a BridaVio Futures backup.");
                }

                File.Copy(backupPath, _db.Path + PendingSuffix, true);
                TLogger.mLog("[Backup] Restore staged from " + backupPath + "; it is applied at the next start.");
            });
        }

        /// <summary>
        /// Replaces the database with a staged restore, if one is pending. Runs before any
        /// connection to the database is opened.
        /// </summary>
        public static void ApplyPendingRestore(string dbPath)
        {
            var pending = dbPath + PendingSuffix;
            if (!File.Exists(pending))
                return;

            File.Delete(dbPath + "-wal");
            File.Delete(dbPath + "-shm");
            File.Copy(pending, dbPath, true);
            File.Delete(pending);
            TLogger.mLog("[Backup] Pending restore applied to " + dbPath);
        }
    }
}
