/*
 * Defines three remix year modes, including original decade only.
 */
namespace DJMusicTagger.App.Models;

public enum RemixYearMode
{
    RemixYear,
    OriginalYear,
    OriginalDecadeOnly
}
