namespace Dratavo.FenlaLia.Localization
{
    /// <summary>
    /// Client strings. The URLs go unescaped into a redirect query, so they hold no '&amp;' or '#'.
    /// </summary>
    public static class ClientResources
    {
        public static string Url_NewsletterSignup { get { return "http://clientupdate.example/newsletter"; } }

        public static string Url_PremiumSignup { get { return "http://clientupdate.example/premium"; } }

        public static string Url_ClientSupport { get { return "http://clientsupport.example/support"; } }
    }
}
