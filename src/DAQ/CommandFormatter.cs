using System;
using System.Linq;

namespace telmeren.Hardware.DAQ
{
    /// <summary>
    /// The Emant's command encoding: what follows "AT@" on the wire, and the "$" replies.
    /// </summary>
    internal static class CommandFormatter
    {
        /// <summary>
        /// Turns a command's hex text into what follows "AT@": its hex digits in upper case, without the 'h'
        /// that marks a field as hex, so "B0h0030410FDF10" goes out as "B00030410FDF10".
        /// </summary>
        public static string formatNumber( string hexText )
        {
            return hexText.Replace( "h", string.Empty ).ToUpperInvariant();
        }

        /// <summary>
        /// True for a reply made of "$" and hex digits; digits are those that follow the "$".
        /// </summary>
        public static bool parseResponseDigitsReply( string reply, out string digits )
        {
            digits = reply.StartsWith( "$" ) ? reply.Substring( 1 ) : string.Empty;
            return digits.Length > 0 && digits.All( Uri.IsHexDigit );
        }
    }
}
