/*
 * Tracks a per-user trial, counted in converted files, and an activated key, both stored as JSON
 * in license.json in the product's data folder. Every read and write happens under the StateFile
 * lock, and writes also hold a process-wide lock. GetStatus derives the state from the stored
 * count. ActivateAsync posts the key to the licence server and stores it only when the server
 * answers with Activated set to true.
 */
using System.Net.Http.Json;
using System.Text.Json;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Services;

namespace WpdConverter.Core.Licensing;

public enum LicenseState
{
    Trial,
    Expired,
    Valid,
    /// <summary>
    /// Activated is an alias of Valid, so the two compare equal, and GetStatus reports only Valid.
    /// </summary>
    Activated = Valid,
}

public sealed class LicenseStatus
{
    public LicenseState State { get; init; }
    public int TrialFilesRemaining { get; init; }
    /// <summary>The activated key includes Plus.</summary>
    public bool HasPlus { get; init; }
}

public sealed class LicenseActivationResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
}

/// <summary>
/// The trial (a fixed number of converted files, counted per user under the product's data folder)
/// and activation, which only the licence server can grant.
/// </summary>
public sealed class LicenseManager
{
    private static readonly object Gate = new();
    private readonly string _statePath;

    public LicenseManager(ConverterProduct product)
    {
        _statePath = Path.Combine(product.DataDirectory, "license.json");
    }

    public int TrialFileLimit => 10;

    public LicenseStatus GetStatus()
    {
        StoredState state;
        try
        {
            using (StateFile.Lock(_statePath)) state = Load();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If the state file cannot be locked or read, the status is Expired rather than Trial.
            return new LicenseStatus { State = LicenseState.Expired };
        }
        if (state.ActivatedKey is not null)
            return new LicenseStatus { State = LicenseState.Valid, HasPlus = state.Plus };
        // The clamp keeps the result between 0 and 10 even when the count is too high: 13 files
        // used gives 0 and Expired.
        var remaining = Math.Clamp(TrialFileLimit - state.FilesUsed, 0, TrialFileLimit);
        return new LicenseStatus
        {
            State = remaining > 0 ? LicenseState.Trial : LicenseState.Expired,
            TrialFilesRemaining = remaining,
        };
    }

    public void RecordConversions(int n)
    {
        // Zero and negative counts are ignored, so the stored count never goes down.
        if (n <= 0) return;
        lock (Gate)
        using (StateFile.Lock(_statePath))
        {
            // Reading and writing inside one lock means no other process can write in between, so
            // no added count is lost.
            var state = Load();
            StateFile.WriteJson(_statePath, state with { FilesUsed = state.FilesUsed + n });
        }
    }

    public async Task<LicenseActivationResult> ActivateAsync(string key, CancellationToken ct = default)
    {
        key = key?.Trim() ?? "";
        if (key.Length == 0)
            return new LicenseActivationResult { Message = "Enter a licence key." };

        Answer? answer;
        bool ok;
        try
        {
            using var response = await ServiceEndpoints.Http.PostAsJsonAsync(
                ServiceEndpoints.For("license/activate"), new { key }, ct);
            // The body is read even when the status is a failure, so the server's message can be
            // shown; a body that cannot be read leaves answer null.
            ok = response.IsSuccessStatusCode;
            try { answer = await response.Content.ReadFromJsonAsync<Answer>(ct); }
            catch (Exception ex) when (ex is JsonException or NotSupportedException) { answer = null; }
        }
        catch (Exception ex) when (ServiceEndpoints.IsUnreachable(ex, ct))
        {
            return new LicenseActivationResult
            {
                Message = "Could not reach the licence server, so the key was not activated. Check your connection and try again.",
            };
        }

        // Anything other than a success status together with Activated true counts as a refusal;
        // if the server gave no message, a generic one is shown.
        if (!ok || answer?.Activated != true)
        {
            return new LicenseActivationResult
            {
                Message = string.IsNullOrWhiteSpace(answer?.Message) ? "The licence server did not accept this key." : answer.Message,
            };
        }

        lock (Gate)
        using (StateFile.Lock(_statePath))
            StateFile.WriteJson(_statePath, Load() with { ActivatedKey = key, Plus = answer.Plus });
        return new LicenseActivationResult
        {
            Success = true,
            Message = string.IsNullOrWhiteSpace(answer.Message) ? "Licence activated." : answer.Message,
        };
    }

    /// <summary>The server's answer; Plus says whether the key includes Plus.</summary>
    private sealed record Answer(bool Activated, string? Message, bool Plus = false);

    /// <summary>
    /// Plus defaults to false, so state files that lack that property still deserialize.
    /// </summary>
    private sealed record StoredState(int FilesUsed, string? ActivatedKey, bool Plus = false);

    // A missing file is a fresh trial; a damaged one counts as a used-up trial, never a new one.
    private StoredState Load()
    {
        if (!File.Exists(_statePath))
            return new StoredState(0, null);
        try
        {
            var state = JsonSerializer.Deserialize<StoredState>(File.ReadAllText(_statePath));
            if (state is not null && state.FilesUsed >= 0)
                return state;
        }
        catch (JsonException)
        {
        }
        // A JSON null or a negative FilesUsed is treated like unparseable JSON, that is, as a
        // used-up trial; read errors other than bad JSON reach the caller.
        return new StoredState(TrialFileLimit, null);
    }
}
