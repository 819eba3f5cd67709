/*
 * Supplies fixed base addresses for the client service, static update content and the ticket
 * service, and builds full URLs by appending a relative path to the first two.
 */
namespace Dratavo.FenlaLia.Common
{
    public static class CClientServiceConstants
    {
        public static string ServiceHost
        {
            get
            {
                return "http://clientservice.example/";
            }
        }

        public static string StaticHost
        {
            get
            {
                return "http://clientupdate.example/";
            }
        }

        public static string TicketServiceUrl
        {
            get
            {
                return "http://clientsupport.example/api/TicketService.asmx";
            }
        }

        /// <summary>
        /// Plain string concatenation: the host already ends in a slash, so pass a path without a
        /// leading one.
        /// </summary>
        public static string GetServiceUrl(string url)
        {
            return ServiceHost + url;
        }

        public static string GetStaticUrl(string url)
        {
            return StaticHost + url;
        }
    }
}
