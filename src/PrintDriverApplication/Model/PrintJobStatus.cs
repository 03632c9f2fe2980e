/*
 * Defines the five states of a print job and whether the job is for signing or sending.
 */
namespace DocuSign.PrintDriverApplication.Model
{
    public enum PrintJobStatus
    {
        New,
        InProgress,
        Success,
        Cancelled,
        Failed
    };

    public enum PrintJobType
    {
        Sign,
        Send
    };
}
