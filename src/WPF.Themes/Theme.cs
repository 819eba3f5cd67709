namespace WPF.Themes
{
    /// <summary>
    /// The applied theme: the user's theme by name, or a campaign theme by token.
    /// </summary>
    public class Theme
    {
        public Theme(string themeName, string themeToken)
        {
            ThemeName = themeName;
            ThemeToken = themeToken;
        }

        public string ThemeName { get; private set; }

        public string ThemeToken { get; private set; }
    }
}
