/*
 * Keeps two tray mode strings in a JSON file under local application data. `Load` returns the
 * stored preferences only if the file reads, parses and passes `IsValid`; otherwise it returns the
 * conservative default. `TrySave` refuses invalid values, writes to a uniquely named temporary
 * file beside the target, moves that over the target, and then always tries to delete the
 * temporary file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PritaLio.Tray;

/// <summary>Desktop-only mode selections.</summary>
internal sealed record TrayModePreferences(string FailoverMode, string TrafficMode)
{
    /// <summary>
    /// Returned whenever loading fails or the stored values are not allowed.
    /// </summary>
    public static TrayModePreferences ConservativeDefault { get; } =
        new("auto-fallback", "whole-device");

    /// <summary>
    /// Each property must equal one of two exact strings, compared case-sensitively, so
    /// "Whole-Device" fails.
    /// </summary>
    public bool IsValid =>
        FailoverMode is "auto-fallback" or "leak-protection" &&
        TrafficMode is "whole-device" or "aion2-only";
}

/// <summary>Loads and saves tray preferences.</summary>
internal sealed class TrayModePreferenceStore
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names. `Disallow` makes any unknown
    /// JSON property throw `JsonException`, so a file with an extra field loads as the default.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    private readonly string _path;

    public TrayModePreferenceStore()
        : this(System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "CyneLio",
            "ui-mode-preferences.json"))
    {
    }

    internal TrayModePreferenceStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // A relative path is resolved once, against the current directory at construction.
        _path = System.IO.Path.GetFullPath(path);
    }

    public TrayModePreferences Load()
    {
        try
        {
            // A missing file raises `FileNotFoundException`, an `IOException`, and so yields the
            // default. JSON `null` deserializes to `null`, and missing properties leave `null`
            // strings, which fail `IsValid`.
            var preferences = JsonSerializer.Deserialize<TrayModePreferences>(
                System.IO.File.ReadAllBytes(_path),
                SerializerOptions);
            return preferences is { IsValid: true } ? preferences : TrayModePreferences.ConservativeDefault;
        }
        catch (Exception exception) when (
            exception is System.IO.IOException or
            System.UnauthorizedAccessException or
            JsonException or
            NotSupportedException or
            System.Security.SecurityException)
        {
            return TrayModePreferences.ConservativeDefault;
        }
    }

    public bool TrySave(TrayModePreferences preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        if (!preferences.IsValid)
        {
            return false;
        }

        // A fresh GUID per call keeps concurrent saves from sharing a temporary file.
        var temporaryPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The directory name is non-null because `_path` is a full path.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
            System.IO.File.WriteAllBytes(temporaryPath, JsonSerializer.SerializeToUtf8Bytes(
                preferences,
                SerializerOptions));
            // The target is replaced only after the new bytes are fully written, so a failed write
            // leaves the existing file as it was.
            System.IO.File.Move(temporaryPath, _path, overwrite: true);
            return true;
        }
        catch (Exception exception) when (
            exception is System.IO.IOException or
            System.UnauthorizedAccessException or
            JsonException or
            NotSupportedException or
            System.Security.SecurityException)
        {
            return false;
        }
        finally
        {
            try
            {
                // After a successful move the temporary file is gone; deleting a missing file does
                // not throw. Deletion errors are ignored so they cannot override the save result.
                System.IO.File.Delete(temporaryPath);
            }
            catch (Exception exception) when (
                exception is System.IO.IOException or
                System.UnauthorizedAccessException or
                System.Security.SecurityException)
            {
            }
        }
    }
}
