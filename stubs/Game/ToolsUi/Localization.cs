// Stand-in for the game: the Localization namespace (the text service and its current language), looked up by full name.
namespace Localization
{
    public enum Language
    {
        English,
        Chinese_Simplified
    }

    /// <summary>The game's text service; the host sets Instance (none until then) and its CurrentLanguage.</summary>
    public class GameDataTextLocalizationService
    {
        public static GameDataTextLocalizationService Instance { get; set; }

        public Language CurrentLanguage { get; set; } = Language.English;
    }

    /// <summary>Text lookups go through the service set here.</summary>
    public static class Text
    {
        public static GameDataTextLocalizationService TextLocalizationService
        {
            get { return GameDataTextLocalizationService.Instance; }
        }
    }
}
