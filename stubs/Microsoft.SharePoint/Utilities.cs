// Stand-in for SharePoint's Microsoft.SharePoint.Utilities: only the members this project calls.
using System;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUrlUtility
    {
        private static readonly string[] safeProtocols = { "http", "https", "ftp", "file", "mailto" };

        /// <summary>
        /// A relative URL is allowed when allowRelativeUrl says so; an absolute one only with a safe protocol.
        /// </summary>
        public static bool IsProtocolAllowed(string fullOrRelativeUrl, bool allowRelativeUrl)
        {
            if (string.IsNullOrEmpty(fullOrRelativeUrl)) return false;
            int colon = fullOrRelativeUrl.IndexOf(':');
            int pathStart = fullOrRelativeUrl.IndexOfAny(new[] { '/', '?', '#' });
            if (colon < 0 || (pathStart >= 0 && pathStart < colon)) return allowRelativeUrl;
            string protocol = fullOrRelativeUrl.Substring(0, colon).Trim().ToLowerInvariant();
            return Array.IndexOf(safeProtocols, protocol) >= 0;
        }
    }
}
