using System;
using System.Text.RegularExpressions;

namespace Nicort.Providers.BBS
{
    public struct UriInfo
    {
        /// <summary>
        /// Host is the first segment after "//"; the board is the last whole segment without dots
        /// or digits, optionally followed by a numeric thread segment and then any other segment.
        /// </summary>
        private static readonly Regex re = new Regex("//(?<host>[^/]+)(/.+)*/(?<board>[^/\\.0-9]+)(?=/|$)(/(?<thread>[0-9]+))?");

        public readonly string Host;
        public readonly string Board;
        public readonly string Thread;

        private UriInfo(string host, string board, string thread)
        {
            this.Host = host;
            this.Board = board;
            this.Thread = thread;
        }

        public static UriInfo Parse(string uri)
        {
            var match = re.Match(uri);
            if (!match.Success)
            {
                // Any input with no board segment is rejected here; Thread is an empty string when
                // the address has no thread number.
                throw new FormatException();
            }
            return new UriInfo(match.Groups["host"].Value, match.Groups["board"].Value, match.Groups["thread"].Value);
        }
    }
}
