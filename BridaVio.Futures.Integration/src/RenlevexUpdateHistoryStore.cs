/*
 * Keeps a JSON list of version strings with local timestamps, newest first, in a file under the
 * user's local application data folder. RegisterVersion reads the whole list through Load, adds
 * the version only when no entry matches it ignoring case, and rewrites the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

public sealed class RenlevexUpdateHistoryStore
{
    private readonly string _filePath;

    public RenlevexUpdateHistoryStore()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BridaVio",
            "Futures");

        System.IO.Directory.CreateDirectory(folder);

        _filePath = System.IO.Path.Combine(folder, "update_history.json");
    }

    public List<KeyValuePair<string, DateTime>> Load()
    {
        try
        {
            if (!File.Exists(_filePath))
                return new List<KeyValuePair<string, DateTime>>();

            var json = File.ReadAllText(_filePath);
            return JsonSerializer.Deserialize<List<KeyValuePair<string, DateTime>>>(json)
                   ?? new List<KeyValuePair<string, DateTime>>();
        }
        catch
        {
            return new List<KeyValuePair<string, DateTime>>();
        }
    }

    public void RegisterVersion(string version)
    {
        // Null, empty and blank versions are ignored and leave the file untouched.
        if (string.IsNullOrWhiteSpace(version))
            return;

        var entries = Load();

        if (entries.Any(x => string.Equals(x.Key, version, StringComparison.OrdinalIgnoreCase)))
            return;

        // Inserting at index 0 keeps the newest version first.
        entries.Insert(0, new KeyValuePair<string, DateTime>(version, DateTime.Now));

        var json = JsonSerializer.Serialize(entries);
        File.WriteAllText(_filePath, json);
    }
}
