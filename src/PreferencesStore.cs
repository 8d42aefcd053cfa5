/*
 * Restores saved settings from a JSON file when constructed, then writes settings back once
 * changes pause. Each change snapshots the settings into pending and restarts a one-shot timer,
 * whose thread-pool callback writes that snapshot. Flush cancels the timer and writes at once.
 * Every write and every use of pending or the timer after construction happens under gate, so a
 * timed save, Flush and Dispose never run together.
 */
using System.IO;
using System.Text.Json;

namespace ValnoTia;

/// <summary>
/// Loads the remembered settings at start and saves them once changes settle. A damaged or
/// unwritable file is reported through LastError and never stops the program.
/// </summary>
internal sealed class PreferencesStore : IDisposable
{
    private const int SaveDelayMilliseconds = 250;
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly RainSettings settings;
    private readonly string path;
    private readonly Timer saveTimer;
    private readonly object gate = new();
    private SavedPreferences? pending;

    internal static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValnoTia", "preferences.json");
    internal Exception? LastError { get; private set; }

    internal PreferencesStore(RainSettings settings, string? path)
    {
        this.settings = settings;
        this.path = path ?? DefaultPath;
        // Created with only a callback, the timer stays stopped until Change arms it.
        saveTimer = new Timer(_ => SavePending());
        try
        {
            // A file holding the JSON literal null deserializes to null; it becomes an
            // InvalidDataException so it is recorded in LastError like any other bad file.
            if (File.Exists(this.path))
                settings.Restore(JsonSerializer.Deserialize<SavedPreferences>(File.ReadAllBytes(this.path), Options)
                    ?? throw new InvalidDataException("The preferences file is empty."));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            LastError = error;
        }
        settings.PreferencesChanged += OnPreferencesChanged;
    }

    private void OnPreferencesChanged()
    {
        lock (gate)
        {
            pending = settings.Capture();
            // An infinite period makes the timer one-shot, so changes arriving 100 ms apart
            // produce a single save, 250 ms after the last one.
            saveTimer.Change(SaveDelayMilliseconds, Timeout.Infinite);
        }
    }

    private void SavePending()
    {
        lock (gate)
        {
            if (pending is { } preferences) Write(preferences);
        }
    }

    /// <summary>Saves the current settings now; false when the file could not be written.</summary>
    internal bool Flush()
    {
        lock (gate)
        {
            saveTimer.Change(Timeout.Infinite, Timeout.Infinite);
            return Write(settings.Capture());
        }
    }

    private bool Write(SavedPreferences preferences)
    {
        // Cleared before writing, so a failed write is not retried until the next change or Flush.
        pending = null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            string temporary = path + ".tmp";
            // The data goes to a temp file first and is then moved over the target, so an
            // interrupted write leaves the old file intact.
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(preferences, Options));
            File.Move(temporary, path, overwrite: true);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            LastError = error;
            return false;
        }
    }

    public void Dispose()
    {
        settings.PreferencesChanged -= OnPreferencesChanged;
        lock (gate)
        {
            pending = null;
            saveTimer.Dispose();
        }
    }
}
