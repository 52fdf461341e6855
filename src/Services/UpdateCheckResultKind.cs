/*
 * Declares the four possible outcomes of an update check.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace DJMusicTagger.App.Services;

public enum UpdateCheckResultKind { UpToDate, UpdateAvailable, NetworkError, ParseError }
