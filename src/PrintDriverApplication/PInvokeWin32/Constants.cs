namespace DocuSign.PrintDriverApplication.PInvokeWin32
{
    /// <summary>
    /// Window message numbers from the Win32 headers.
    /// </summary>
    public static class Constants
    {
        public const int WM_USER = 0x0400;
        public const int WM_COPYDATA = 0x004A;
    }
}
