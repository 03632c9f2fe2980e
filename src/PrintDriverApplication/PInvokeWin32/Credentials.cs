/*
 * Declares uint-backed enums for credential kinds and persistence scopes.
 */
using DocuSign.PrintDriverApplication.PInvokeWin32.Datastructures;

namespace DocuSign.PrintDriverApplication.PInvokeWin32
{
    public enum CredentialType : uint
    {
        None = 0,
        Generic = 1,
        DomainPassword = 2,
        DomainCertificate = 3,
        DomainVisiblePassword = 4
    }

    /// <summary>
    /// Numbering starts at 1, so a default zero value matches no member.
    /// </summary>
    public enum PersistanceType : uint
    {
        Session = 1,
        LocalComputer = 2,
        Enterprise = 3
    }
}
