/*
 * Describes a file's processing state as a Kind plus an optional year or message payload. Shared
 * instances cover the kinds that carry no payload, and factory methods create the kinds that do.
 * Equality compares the kind and both payload fields.
 */
#nullable enable
using System;

namespace DJMusicTagger.App.Models;

/// <summary>
/// Status einer Datei im Tagging-Prozess.
/// Die Instanzen tragen Payload (Jahr oder Meldung); die Kind-Enum sagt,
/// welcher Status es ist.
/// </summary>
public sealed class ProcessingStatus : IEquatable<ProcessingStatus>
{
    public ProcessingStatusKind Kind { get; }

    // Payload
    public int? Year { get; }
    public string? Message { get; }

    /// <summary>
    /// The constructor is private, so only the statics and factories below create instances, and
    /// each kind gets exactly one payload shape.
    /// </summary>
    private ProcessingStatus(
        ProcessingStatusKind kind,
        int? year = null,
        string? message = null)
    {
        Kind = kind;
        Year = year;
        Message = message;
    }

    public static readonly ProcessingStatus Pending = new(ProcessingStatusKind.Pending);
    public static readonly ProcessingStatus LookingUp = new(ProcessingStatusKind.LookingUp);
    public static readonly ProcessingStatus YearNotFound = new(ProcessingStatusKind.YearNotFound);
    public static readonly ProcessingStatus Updated = new(ProcessingStatusKind.Updated);

    public static ProcessingStatus YearFound(int year) =>
        new(ProcessingStatusKind.YearFound, year: year);

    /// <summary>
    /// The decade text is stored in Message, not in a separate field.
    /// </summary>
    public static ProcessingStatus AlreadyHasDecade(string decade) =>
        new(ProcessingStatusKind.AlreadyHasDecade, message: decade);

    public static ProcessingStatus Error(string message) =>
        new(ProcessingStatusKind.Error, message: message);

    /// <summary>
    /// Error counts as both problematic and completed; YearNotFound is problematic but not
    /// completed, and Pending and LookingUp are neither.
    /// </summary>
    public bool IsProblematic => Kind is ProcessingStatusKind.YearNotFound or ProcessingStatusKind.Error;

    public bool IsCompleted => Kind is ProcessingStatusKind.YearFound
        or ProcessingStatusKind.AlreadyHasDecade
        or ProcessingStatusKind.Updated
        or ProcessingStatusKind.Error;

    /// <summary>
    /// Two YearFound(1999) instances are equal, while YearFound(1999) and YearFound(2000) are not.
    /// </summary>
    public bool Equals(ProcessingStatus? other) =>
        other is not null && Kind == other.Kind && Year == other.Year && Message == other.Message;

    public override bool Equals(object? obj) => Equals(obj as ProcessingStatus);

    /// <summary>
    /// Hashes the same three fields as Equals, so equal statuses share a hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Kind, Year, Message);
}
