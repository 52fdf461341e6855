/*
 * Defines four mashup year modes: Younger, Older, First, Off.
 */
namespace DJMusicTagger.App.Models;

public enum MashupYearMode
{
    Younger, Older, First, Off,
}
