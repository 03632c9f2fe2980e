namespace DocuSign.PrinterDriverApplication
{
    /// <summary>
    /// The action the send to be taken upon launching this print driver
    /// </summary>
    public enum PrintAction
    {
        /// <summary>
        /// Explicit values keep the numbers stable if they are stored or passed between processes;
        /// do not reorder.
        /// </summary>
        Sign = 0,
        SendToNewEnvelope = 1,
        SendToExistingEnvelope = 2,
        SendToNewTemplate = 3,
        SendToExistingTemplate = 4
    }
}
