using System;
using System.Collections.Generic;
using System.Linq;

using Dratavo.FenlaLia.Enumerations;
using Dratavo.Extensions;

namespace Dratavo.FenlaLia.Common
{
    /// <summary>
    /// Collects a bug report's fields plus two ordered lists of header/message pairs: user details
    /// and private details. Messages are HTML-stripped on entry so the only markup in the rendered
    /// output is what the getters add. Headers are not stripped.
    /// </summary>
    public class CBugReport
    {
        private List<KeyValuePair<string, string>> _userDetails = new List<KeyValuePair<string, string>>();
        private List<KeyValuePair<string, string>> _privateDetails = new List<KeyValuePair<string, string>>();

        public CBugReport()
        {
            // Same as the bool default; stated so the filter is only bypassed on request.
            BypassVersionFilter = false;
        }

        #region Properties

        public bool BypassVersionFilter
        {
            get;
            set;
        }

        public string Title
        {
            get;
            set;
        }

        public string UsernameOrEmail
        {
            get;
            set;
        }

        public ETicketType TicketType
        {
            get;
            set;
        }

        public ECurseforgeBugType CurseforgeTicketType
        {
            get;
            set;
        }

        public EBugReason Reason
        {
            get;
            set;
        }

        public EBugPriority Priority
        {
            get;
            set;
        }

        public uint StackTraceHash
        {
            get;
            set;
        }

        private List<KeyValuePair<string, string>> UserDetails
        {
            get { return _userDetails; }
        }

        private List<KeyValuePair<string, string>> PrivateDetails
        {
            get { return _privateDetails; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Adds user details to be included when this bug report is submitted
        /// </summary>
        /// <param name="header">Title of this detail</param>
        /// <param name="message">Detailed information about the broken thing</param>
        public void AddUserDetail(string header, string message)
        {
            // Strip before storing so the getters' own tags are the only markup in the message.
            message = Utility.StripHtmlTags(message);

            UserDetails.Add(new KeyValuePair<string, string>(header, message));
        }

        public void InsertUserDetail(int index, string header, string message)
        {
            message = Utility.StripHtmlTags(message);

            // List.Insert throws ArgumentOutOfRangeException when index is below 0 or above Count.
            // An index equal to Count appends.
            UserDetails.Insert(index, new KeyValuePair<string, string>(header, message));
        }

        /// <summary>
        /// Adds details to be included when the bugfix is sent, but is private.
        /// Info such as ccfw logs belongs here - not visable to the public.
        /// </summary>
        /// <param name="header">Title of this detail</param>
        /// <param name="message">Detailed information about the broken thing.</param>
        public void AddPrivateDetail(string header, string message)
        {
            message = Utility.StripHtmlTags(message);

            PrivateDetails.Add(new KeyValuePair<string, string>(header, message));
        }

        public void InsertPrivateDetail(int index, string header, string message)
        {
            message = Utility.StripHtmlTags(message);

            // Same index rules as InsertUserDetail.
            PrivateDetails.Insert(index, new KeyValuePair<string, string>(header, message));
        }

        /// <summary>
        /// Generates the Curseforge version of this bug report
        /// </summary>
        public string GetCurseforgeDetails()
        {
            // The two groups are joined separately and then concatenated with no separator, so the
            // last user paragraph runs straight into the first private heading. Empty lists give
            // an empty string.
            return string.Join(Environment.NewLine, UserDetails.Select(p => "<h4>" + p.Key + "</h4>" + Environment.NewLine + "<p>" + p.Value + "</p>").ToArray())
                + string.Join(Environment.NewLine, PrivateDetails.Select(p => "<h4>" + p.Key + "</h4>" + Environment.NewLine + "<p>" + p.Value + "</p>").ToArray());
        }

        /// <summary>
        /// Returns the user details for this bug report
        /// </summary>
        public string GetUserDetails()
        {
            // A header that is exactly "Description" (case-sensitive) is rendered as a bare
            // paragraph with no heading. Entries are concatenated without newlines.
            return string.Join("", UserDetails.Select(p => (p.Key != "Description" ? "<h4>" + p.Key + "</h4>" : "") + "<p>" + p.Value + "</p>").ToArray());
        }

        /// <summary>
        /// Returns the private details for this bug report
        /// </summary>
        public string GetPrivateDetails()
        {
            // Unlike user details, every private entry gets its heading, including "Description".
            return string.Join("", PrivateDetails.Select(p => "<h4>" + p.Key + "</h4><p>" + p.Value + "</p>").ToArray());
        }

        #endregion
    }
}
