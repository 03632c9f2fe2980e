/*
 * Declares delegate signatures for web browser events; each TypeIdentifier pairs a scope GUID with
 * a type name so the runtime treats the delegate as equivalent to the same-named embedded interop
 * type.
 */
using System.Runtime.InteropServices;

namespace SHDocVw
{
    [TypeIdentifier("eab22ac0-30c1-11cf-a7eb-0000c05bae0b", "SHDocVw.DWebBrowserEvents2_OnQuitEventHandler")]
    public delegate void DWebBrowserEvents2_OnQuitEventHandler();

    /// <summary>
    /// Cancel is passed by ref and marked In and Out, so whatever the handler writes to it goes
    /// back to the caller.
    /// </summary>
    [TypeIdentifier("eab22ac0-30c1-11cf-a7eb-0000c05bae0b", "SHDocVw.DWebBrowserEvents2_WindowClosingEventHandler")]
    public delegate void DWebBrowserEvents2_WindowClosingEventHandler([In] bool IsChildWindow, [In][Out] ref bool Cancel);

    [TypeIdentifier("eab22ac0-30c1-11cf-a7eb-0000c05bae0b", "SHDocVw.DWebBrowserEvents2_NewProcessEventHandler")]
    public delegate void DWebBrowserEvents2_NewProcessEventHandler([In] int lCauseFlag, [In] [MarshalAs(UnmanagedType.IDispatch)] object pWB2, [In][Out] ref bool Cancel);

    [TypeIdentifier("eab22ac0-30c1-11cf-a7eb-0000c05bae0b", "SHDocVw.DWebBrowserEvents2_FileDownloadEventHandler")]
    public delegate void DWebBrowserEvents2_FileDownloadEventHandler([In] bool ActiveDocument, [In][Out] ref bool Cancel);
}
