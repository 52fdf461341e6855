/*
 * Plain holder for a track's tag values, with text fields defaulting to empty strings.
 */
namespace DJMusicTagger.App.Models;

public class TagData
{
    public string Title { get; set; } = "";
    public string Artist { get; set; } = "";
    public string Album { get; set; } = "";
    public int? Year { get; set; }
    public string Genre { get; set; } = "";
    public double Duration { get; set; }
    public bool WasAutoFixed { get; set; }
}
