// Stand-in for Unity's Localization package (UnityEngine.Localization), written for HUD Plus's
// build and tests; not Unity's code. The game (a test or the start) selects the locale.
namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public string Code { get; }

        public LocaleIdentifier(string code) { Code = code; }
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; set; }
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        /// <summary>The game's chosen language; null until the game has one.</summary>
        public static Locale SelectedLocale { get; set; }
    }
}
