/*
 * A request could not be sent or timed out, as opposed to an answer without a match.
 */
namespace DJMusicTagger.App.Services;

public sealed class NetworkException(string message) : Exception(message);
