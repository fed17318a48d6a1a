// Stand-in for UnityEngine.Localization's Locale and LocaleIdentifier: a language the string tables are available in, by its code.
namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code)
        {
            Code = code;
        }

        public string Code { get; }
    }

    public class Locale
    {
        internal Locale(string code)
        {
            Identifier = new LocaleIdentifier(code);
        }

        public LocaleIdentifier Identifier { get; }
    }
}
