/*
 * Lists eight error kinds: connection loss, timeouts, envelope states, invalid tokens,
 * cancellation and Unknown.
 */
namespace DocuSign.PrintDriverApplication
{
      public enum ErrorType
        {
            Disconnected,
            TimedOut,
            EnvelopeLocked,
            EnvelopeUnavailable,
            EnvelopeAllowanceExceeded,
            InvalidToken,
            Cancelled,
            Unknown
        }
}
