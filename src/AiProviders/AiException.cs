/*
 * A provider request failed: no connection, an error status, a missing API key or an answer that
 * could not be read.
 */
namespace DJMusicTagger.App.AiProviders;

public sealed class AiException(string message) : Exception(message);
