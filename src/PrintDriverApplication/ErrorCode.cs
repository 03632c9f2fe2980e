/*
 * Turns a raw error code string into an ErrorType and picks a localized message for it. Parse maps
 * known codes to types and keeps the template flag. Description then uses that flag to choose
 * between envelope and template wording for lock and unavailability errors.
 */
using DocuSign.PrintDriverApplication.Properties;

namespace DocuSign.PrintDriverApplication
{
    public class ErrorCode
    {
        public ErrorType ErrorType { get; set; }

        public bool IsTemplate { get; set; }

        /// <summary>
        /// Message body for the error. Cancelled gives an empty string, so there is no text to
        /// show. Unknown and any type without its own case fall back to the generic message.
        /// </summary>
        public string Description
        {
            get
            {
                switch (ErrorType)
                {
                    case ErrorType.Disconnected: return Resources.ErrorMessage_Disconnected_Message;    
                    case ErrorType.TimedOut: return Resources.ErrorMessage_Timeout_Message;
                    case ErrorType.EnvelopeLocked: 
                        if (!IsTemplate) return Resources.ErrorMessage_LockedEnvelope_Message;
                        return Resources.ErrorMessage_LockedTemplate_Message;
                    case ErrorType.EnvelopeUnavailable:
                        if (!IsTemplate) return Resources.ErrorMessage_EnvelopeUnavailable_Message;
                        return Resources.ErrorMessage_TemplateUnavailable_Message;  
                    case ErrorType.EnvelopeAllowanceExceeded: return Resources.ErrorMessage_EnvelopeAllowanceExceeded_Message;
                    case ErrorType.InvalidToken: return Resources.ErrorMessage_InvalidToken_Message;
                    case ErrorType.Cancelled: return string.Empty;
                    default: return Resources.ErrorMessage_Generic_Message;
                }
            }
        }

        /// <summary>
        /// Matches the code exactly and is case-sensitive. Any string not listed, including null,
        /// gives ErrorType.Unknown, which Description and ToFriendlyString show as the generic
        /// error.
        /// </summary>
        public static ErrorCode Parse(string errorCode, bool isTemplate = false)
        {
            var type = ErrorType.Unknown;
            
            switch (errorCode)
            {
                case "12007": type = ErrorType.Disconnected; // WINET_E_NAME_NOT_RESOLVED
                    break;
                case "12002": type = ErrorType.TimedOut; // WINET_E_TIMEOUT
                    break;
                // A cancellation code maps to Cancelled, whose message and title are both empty.
                case "105": type = ErrorType.Cancelled;
                    break;
                // These lock codes are reported as envelope errors, or as template errors when
                // isTemplate is true.
                case "EDIT_LOCK_NOT_LOCK_OWNER": type = ErrorType.EnvelopeLocked;
                    break;
                case "EDIT_LOCK_INVALID_STATE_FOR_LOCK": type = ErrorType.EnvelopeUnavailable;
                    break;
                case "AUTHORIZATION_INVALID_TOKEN": type = ErrorType.InvalidToken;
                    break;
                case "ENVELOPE_ALLOWANCE_EXCEEDED": type = ErrorType.EnvelopeAllowanceExceeded;
                    break;
            }

            return new ErrorCode { ErrorType = type, IsTemplate = isTemplate };
        }
    }
}
