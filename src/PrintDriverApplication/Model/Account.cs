namespace DocuSign.PrintDriverApplication.Model
{
    /// <summary>
    /// An account the signed-in user can work in.
    /// </summary>
    public class Account
    {
        public string AccountIdGuid { get; set; }
        public string AccountName { get; set; }
        public string BaseUrl { get; set; }
        public string TemplatePermissions { get; set; }
        public bool CanUseOcr { get; set; }

        /// <summary>
        /// The account list in the settings window shows each account by its name.
        /// </summary>
        public override string ToString()
        {
            return AccountName;
        }
    }
}
