/*
 * Tests of the rules in Utilities that the lookups and the tag writer rest on: decade labels and
 * their detection in a genre, year plausibility and parsing (also of AI answers), title cleaning,
 * remix and mashup titles, and artist matching.
 */
using DJMusicTagger.App.Utilities;
using Xunit;

namespace DJMusicTagger.Tests;

public sealed class UtilitiesTests
{
    private static readonly DecadeRule[] Rules =
    [
        new() { From = 1980, To = 1989, Label = "80s" },
        new() { From = 2000, To = 2009, Label = "2000s" },
    ];

    [Theory]
    [InlineData(1987, "80s")]
    [InlineData(2004, "2000s")]
    [InlineData(1994, "90er")]
    [InlineData(2013, "2010er")]
    public void TheDecadeComesFromItsRuleElseFromTheYear(int year, string expected) =>
        Assert.Equal(expected, DecadeCalculator.Decade(year, Rules));

    [Fact]
    public void ADecadeCountsInAGenreOnlyAsAWholeWordAndIsReplacedWhenWritten()
    {
        Assert.Equal("2000s", DecadeCalculator.ExtractDecade("House 2000s", Rules));
        Assert.Null(DecadeCalculator.ExtractDecade("House 80sVibes", Rules));
        Assert.False(DecadeCalculator.ContainsDecade("Techno", Rules));
        Assert.Equal("House 80s", DecadeCalculator.GenreWithDecade("House 90er", "80s"));
        Assert.Equal("80s", DecadeCalculator.GenreWithDecade(null, "80s"));
    }

    [Fact]
    public void OnlyPlausibleFourDigitYearsAreReadFromTagsAndAiAnswers()
    {
        Assert.Equal(1987, DecadeCalculator.ParseYear("1987-05-01"));
        Assert.Null(DecadeCalculator.ParseYear("1066"));
        Assert.False(DecadeCalculator.IsPlausibleYear(DateTime.Now.Year + 2));
        Assert.Equal(1995, AiPromptBuilder.ParseYear("The original release year is 1995."));
        Assert.Null(AiPromptBuilder.ParseYear("Unknown"));
        Assert.Null(AiPromptBuilder.ParseYear("12345"));
    }

    [Fact]
    public void TitleCleaningDropsVersionBlocksAndARemixGivesItsBaseTitle()
    {
        Assert.Equal("Children", TitleCleaner.CleanTitle("Children (Radio Edit)"));
        Assert.Null(TitleCleaner.CleanTitle("Children"));
        Assert.Equal("Physical", TitleCleaner.RemixBaseTitle("Physical (Dave Clarke Remix)"));
        Assert.Null(TitleCleaner.RemixBaseTitle("Physical (Original Mix)"));
        Assert.Equal("Don't Stop", TitleCleaner.RestoreContractions("Don t Stop"));
    }

    [Fact]
    public void AMashupSplitsIntoItsSongsAndItsArtistIntoOneGroupEach()
    {
        Assert.Equal(["Blue Monday", "Levels"], TitleCleaner.MashupParts("Blue Monday vs. Levels"));
        Assert.Null(TitleCleaner.MashupParts("Levels"));
        Assert.Equal(["New Order", "Avicii"], TitleCleaner.MashupArtistGroups("New Order vs. Avicii", 2));
        Assert.Null(TitleCleaner.MashupArtistGroups("Avicii", 2));
    }

    [Fact]
    public void ArtistsMatchCompactedAndTheFirstCreditedArtistIsPrimary()
    {
        Assert.Equal("beatles", ArtistParser.CompactForMatching("The Beatles"));
        Assert.Equal("robins", ArtistParser.CompactForMatching("Róbin S."));
        Assert.Equal(["daftpunk", "pharrell"], ArtistParser.Tokens("Daft Punk feat. Pharrell"));
        Assert.Equal("Daft Punk", ArtistParser.PrimaryArtist("Daft Punk & Pharrell"));
        Assert.Null(ArtistParser.PrimaryArtist("Daft Punk"));
    }
}
