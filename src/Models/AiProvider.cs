/*
 * Lists the selectable AI services: four named ones plus Custom.
 */
namespace DJMusicTagger.App.Models;

public enum AiProvider
{
    Claude,
    OpenAi,
    Ollama,
    LmStudio,
    Custom
}
