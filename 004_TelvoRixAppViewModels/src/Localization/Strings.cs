using System.Globalization;
using System.Resources;

namespace TelvoRix.App.Localization;

/// <summary>
/// Display strings from Strings.resx, read for the current UI culture.
/// </summary>
public static class Strings
{
    private static readonly ResourceManager Resources = new(typeof(Strings));

    /// <summary>The text for the key, or the key itself when it has none.</summary>
    public static string Get(string key) => Resources.GetString(key, CultureInfo.CurrentUICulture) ?? key;

    public static string Format(string key, params object[] args) => string.Format(CultureInfo.CurrentCulture, Get(key), args);
}
