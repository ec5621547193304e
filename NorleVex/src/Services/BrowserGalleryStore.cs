/*
 * Keeps the gallery's prompt records in an in-memory list guarded by one lock, loads them once
 * from browser local storage in the constructor, and rewrites the stored JSON after every insert
 * or delete. Settings and the API key use the same interop under a "norlevex:" key prefix. In a
 * locked embedded session, the key is served from memory and never stored. Query results are Clone
 * copies, so callers cannot change the held records.
 */
namespace NorleVex.Services;

public class BrowserGalleryStore : IGalleryStore
{
    private const string ApiKeySettingKey = "api_key";
    private const string RecordsSettingKey = "gallery_records";
    /// <summary>
    /// Only the last 500 records in list order are written, and the in-memory list is not trimmed,
    /// so a session can hold more until the next reload. Example: with 520 records, entries 21 to
    /// 520 are persisted.
    /// </summary>
    private const int MaxPersistedRecords = 500;

    private readonly IBrowserInterop _interop;
    /// <summary>
    /// Every read or change of this list in the class happens under _lock.
    /// </summary>
    private readonly List<IGalleryStore.PromptRecord> _records = new();
    private readonly object _lock = new();

    public BrowserGalleryStore(IBrowserInterop interop)
    {
        _interop = interop ?? throw new ArgumentNullException(nameof(interop));
        LoadRecords();
    }

    public void SaveApiKey(string apiKey)
    {
        if (BrowserSessionAuth.IsLocked)
        {
            // In embedded web mode the key is injected per session; persisting it would leak
            // the shared server key to anyone who later opens this origin in a normal browser.
            return;
        }

        SaveSetting(ApiKeySettingKey, apiKey ?? string.Empty);
    }

    public string GetApiKey()
    {
        // A locked session returns the injected key from memory and ignores anything stored under
        // api_key.
        if (BrowserSessionAuth.IsLocked)
            return BrowserSessionAuth.ApiKey;

        return GetSetting(ApiKeySettingKey);
    }

    /// <summary>
    /// Unlike GetSetting, this does not catch interop errors, so they reach the caller.
    /// </summary>
    public void SaveSetting(string key, string value)
    {
        // Every key gets the "norlevex:" prefix; a null value is stored as an empty string.
        _interop.LocalStorageSet($"norlevex:{key}", value ?? string.Empty);
    }

    public string? GetSetting(string key)
    {
        // Any interop failure is treated as a missing setting, so callers get null instead of an
        // exception.
        try
        {
            return _interop.LocalStorageGet($"norlevex:{key}");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Records are appended without checking promtId, so the same id can appear more than once, and
    /// DeletePrompt removes every copy.
    /// </summary>
    public void InsertPrompt(string promtId, string projectId, string promt, string inputImageUri, string? outputImageUri = null, DateTime? createdAt = null, string? environmentId = null, string? timeOfDayId = null, string? weatherId = null, string? seasonId = null, string? modelId = null, string? parentId = null)
    {
        lock (_lock)
        {
            // CreatedAt is stored as a round-trip "o" string, defaulting to the current UTC time.
            // The age filters below parse it back.
            _records.Add(new IGalleryStore.PromptRecord
            {
                PromtId = promtId,
                ProjectId = projectId,
                Promt = promt,
                InputImageUri = inputImageUri,
                OutputImageUri = outputImageUri,
                CreatedAt = (createdAt ?? DateTime.UtcNow).ToString("o"),
                EnvironmentId = environmentId,
                TimeOfDayId = timeOfDayId,
                WeatherId = weatherId,
                SeasonId = seasonId,
                ModelId = modelId,
                ParentId = parentId,
            });
            SaveRecords();
        }
    }

    public IEnumerable<IGalleryStore.PromptRecord> GetAllPrompts()
    {
        lock (_lock)
        {
            return _records
                // Incomplete records (no output yet) are never shown in the gallery,
                // but they must survive a reload so in-flight renders can be recovered.
                .Where(r => !string.IsNullOrEmpty(r.OutputImageUri))
                .Select(r => Clone(r))
                .ToList();
        }
    }

    /// <summary>
    /// Records whose CreatedAt is empty or fails to parse are never returned here and never removed
    /// by DeletePromptsOlderThan.
    /// </summary>
    public IEnumerable<IGalleryStore.PromptRecord> GetPromptsOlderThan(DateTime cutoffDate)
    {
        lock (_lock)
        {
            return _records
                .Where(r => !string.IsNullOrEmpty(r.CreatedAt)
                    && DateTime.TryParse(r.CreatedAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt)
                    && dt < cutoffDate)
                .Select(Clone)
                .ToList();
        }
    }

    public void DeletePrompt(string promtId)
    {
        lock (_lock)
        {
            _records.RemoveAll(r => r.PromtId == promtId);
            SaveRecords();
        }
    }

    public void DeletePromptsOlderThan(DateTime cutoffDate)
    {
        lock (_lock)
        {
            // This uses the same parse-and-compare test as GetPromptsOlderThan, so the records
            // that query returns are the ones removed here.
            _records.RemoveAll(r => !string.IsNullOrEmpty(r.CreatedAt)
                && DateTime.TryParse(r.CreatedAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt)
                && dt < cutoffDate);
            SaveRecords();
        }
    }

    /// <summary>
    /// A missing or empty entry, or JSON that deserializes to null, leaves the list empty. A
    /// corrupt entry is logged and also leaves it empty; the next save then overwrites that entry
    /// with only the new records.
    /// </summary>
    private void LoadRecords()
    {
        try
        {
            var json = _interop.LocalStorageGet($"norlevex:{RecordsSettingKey}");
            if (string.IsNullOrEmpty(json))
                return;

            var records = System.Text.Json.JsonSerializer.Deserialize<List<IGalleryStore.PromptRecord>>(json);
            if (records == null)
                return;

            lock (_lock)
            {
                _records.AddRange(records);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Gallery] Failed to restore the saved records: {ex.Message}");
        }
    }

    private void SaveRecords()
    {
        // Both serialization and the storage write are inside the try, so a failed save is only
        // logged and the in-memory list keeps the change.
        try
        {
            // Caller must hold _lock.
            var records = _records.Count > MaxPersistedRecords
                ? _records.Skip(_records.Count - MaxPersistedRecords).ToList()
                : _records;

            var json = System.Text.Json.JsonSerializer.Serialize(records);
            _interop.LocalStorageSet($"norlevex:{RecordsSettingKey}", json);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Gallery] Failed to persist the gallery records: {ex.Message}");
        }
    }

    /// <summary>
    /// This copies field by field, so a property added to PromptRecord must also be added here or
    /// reads will drop it.
    /// </summary>
    private static IGalleryStore.PromptRecord Clone(IGalleryStore.PromptRecord r) => new()
    {
        PromtId = r.PromtId,
        ProjectId = r.ProjectId,
        Promt = r.Promt,
        InputImageUri = r.InputImageUri,
        OutputImageUri = r.OutputImageUri,
        CreatedAt = r.CreatedAt,
        EnvironmentId = r.EnvironmentId,
        TimeOfDayId = r.TimeOfDayId,
        WeatherId = r.WeatherId,
        SeasonId = r.SeasonId,
        ModelId = r.ModelId,
        ParentId = r.ParentId,
    };
}
