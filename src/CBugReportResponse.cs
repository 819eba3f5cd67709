/*
 * Carries the outcome of a bug report submission: a status, plus a ticket URL when the string
 * constructor is used, which also sets the status to Successful.
 */
namespace Dratavo.FenlaLia.Common
{
    public class CBugReportResponse
    {
        /// <summary>
        /// Used for outcomes without a ticket, so TicketUrl stays null.
        /// </summary>
        public CBugReportResponse(EBugReportStatus status)
        {
            Status = status;
        }

        public CBugReportResponse(string ticketUrl)
        {
            Status = EBugReportStatus.Successful;
            TicketUrl = ticketUrl;
        }

        #region Properties
        
        public string TicketUrl
        {
            get;
            set;
        }

        public EBugReportStatus Status
        {
            get;
            set;
        }

        #endregion
    }
}
