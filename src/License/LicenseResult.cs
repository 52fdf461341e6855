/*
 * The outcome of one licence-server request (activation, validation or deactivation): success, or
 * failure with the message to show the user.
 */
namespace DJMusicTagger.App.License;

/// <summary>
/// <see cref="ErrorMessage"/> is null on success; on failure it holds the server's own message, or
/// the reason the server could not be reached.
/// </summary>
public sealed record LicenseResult(bool IsSuccess, string? ErrorMessage)
{
    public static LicenseResult Success { get; } = new(true, null);

    public static LicenseResult Failure(string message) => new(false, message);
}
