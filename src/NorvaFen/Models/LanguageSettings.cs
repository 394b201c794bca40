/*
 * User language choice, Ukrainian ("uk") by default, and a code with its native name for a
 * selection list.
 */
namespace NorvaFen.Models
{
    public sealed class LanguageSettings
    {
        public string LanguageCode { get; set; } = "uk";
    }

    public sealed class AppLanguageChoice
    {
        public string Code { get; set; }
        public string NativeName { get; set; }
    }
}
