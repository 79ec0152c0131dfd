/*
 * Appends optional details and an upper-cased code, with optional code details, to an error
 * message using fixed literal separators.
 */
using System;

namespace RalviVo.Extensions
{
    internal static class ErrorMessageExtensions
    {
        /// <summary>
        /// Returns message unchanged when both details and code are empty, even if codeDetails is
        /// set. Otherwise message must be non-null.
        /// </summary>
        public static string AppendDetails(string message, string details, string code = null, string codeDetails = null)
        {
            if (string.IsNullOrEmpty(details) && string.IsNullOrEmpty(code))
            {
                return message;
            }

            // Strips surrounding whitespace and dots before adding the separator; for example, "
            // Failed. " becomes "Failed".
            message = message.Trim().Trim('.').Trim() + nmwsyk.ttjrlk(22319);
            message += nmwsyk.ttjrlk(22305);
            if (!string.IsNullOrEmpty(details))
            {
                message = message + nmwsyk.ttjrlk(22306) + details + nmwsyk.ttjrlk(22256);
            }

            if (string.IsNullOrEmpty(code))
            {
                // Without a code, codeDetails is ignored. The final Trim drops whitespace at the
                // ends of the appended literals.
                return message.Trim();
            }

            if (string.IsNullOrEmpty(codeDetails))
            {
                message = message + nmwsyk.ttjrlk(22258) + code.Trim().ToUpper() + nmwsyk.ttjrlk(22241);
            }
            else
            {
                message = message + nmwsyk.ttjrlk(22258) + code.Trim().ToUpper() + nmwsyk.ttjrlk(22243) + codeDetails.Trim() + nmwsyk.ttjrlk(22241);
            }

            return message.Trim();
        }
    }
}
