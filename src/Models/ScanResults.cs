/*
 * Two enums: year comparison outcomes and processing status stages.
 */
namespace DJMusicTagger.App.Models;

public enum YearComparison { None, Same, Different, Problem }

public enum ProcessingStatusKind
{
    Pending,
    LookingUp,
    YearFound,
    YearNotFound,
    AlreadyHasDecade,
    Updated,
    Error
}
