using System.Net.Http.Json;

namespace WpdConverter.Core.Services;

/// <summary>Sends feedback and reviews to the maker's intake.</summary>
public static class ServicesClient
{
    /// <summary>Posts to "feedback" or "review"; false when the server could not be reached or refused.</summary>
    public static async Task<bool> SendFeedbackAsync(
        string kind, string message, int? rating = null, string? email = null, CancellationToken ct = default)
    {
        if (kind is not ("feedback" or "review"))
            throw new ArgumentException("Kind must be \"feedback\" or \"review\".", nameof(kind));
        try
        {
            using var response = await ServiceEndpoints.Http.PostAsJsonAsync(
                ServiceEndpoints.For(kind), new { message, rating, email }, ct);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ServiceEndpoints.IsUnreachable(ex, ct))
        {
            return false;
        }
    }
}
