namespace DocuSign.PrintDriverApplication.Model
{
    /// <summary>
    /// Index into the AccountServer setting; a custom server is stored as 1000.
    /// </summary>
    public enum ServerInstance
    {
        PRODUCTION = 0,
        DEMO = 1
    }
}
