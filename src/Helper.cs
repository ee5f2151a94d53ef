using System;
using System.ServiceModel;
using ZpsCOMLib.ErrorReporting;

namespace ZpsCOMLib
{
    public static class Helper
    {
        /// <summary>
        /// The path as history lines show it: the display names from the root, joined by '/'.
        /// </summary>
        public static string FormatPath(string[] path)
        {
            return "/" + string.Join("/", path);
        }

        /// <summary>
        /// The key by which two samples count as the same report. The time, Request, History and
        /// the full Report are left out, so samples that differ only there compare equal.
        /// </summary>
        public static string ToString(ErrorSample sample)
        {
            var exception = sample.Exception ?? new ErrorSample.ErrorException();
            return string.Join("|", sample.App, sample.Group, sample.Info,
                exception.Type, exception.Message, exception.Source);
        }

        public static BasicHttpBinding GetBinding(string url)
        {
            return new BasicHttpBinding(url.StartsWith("https:", StringComparison.OrdinalIgnoreCase) ?
                BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
        }
    }
}
