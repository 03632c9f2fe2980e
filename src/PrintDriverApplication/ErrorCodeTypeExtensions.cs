/*
 * Gives the title that goes with ErrorCode.Description, choosing it by the same ErrorType cases
 * and the same envelope or template split.
 */
using DocuSign.PrintDriverApplication.Properties;

namespace DocuSign.PrintDriverApplication
{
    public static class ErrorCodeTypeExtensions
    {
        /// <summary>
        /// Reads code.ErrorType directly, so a null code throws instead of returning a title.
        /// </summary>
        public static string ToFriendlyString(this ErrorCode code)
        {
            switch (code.ErrorType)
            {
                case ErrorType.Disconnected: return Resources.ErrorMessage_Disconnected_Title;
                case ErrorType.TimedOut: return Resources.ErrorMessage_Timeout_Title;
                case ErrorType.EnvelopeLocked:
                    if (!code.IsTemplate) return Resources.ErrorMessage_LockedEnvelope_Title;
                    return Resources.ErrorMessage_LockedTemplate_Title;
                case ErrorType.EnvelopeUnavailable: 
                    if (!code.IsTemplate) return Resources.ErrorMessage_EnvelopeUnavailable_Title;
                    return Resources.ErrorMessage_TemplateUnavailable_Title;
                case ErrorType.InvalidToken: return Resources.ErrorMessage_InvalidToken_Title;
                // Cancelled gives an empty title, which matches its empty Description.
                case ErrorType.Cancelled: return string.Empty;
                case ErrorType.EnvelopeAllowanceExceeded: return Resources.ErrorMessage_EnvelopeAllowanceExceeded_Title;
                default: return Resources.ErrorMessage_Generic_Title;
            }
        }
    }
}
