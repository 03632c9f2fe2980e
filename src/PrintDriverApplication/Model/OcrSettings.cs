/*
 * Immutable options: every value is set once by the constructor and exposed through get-only
 * properties.
 */
namespace DocuSign.PrintDriverApplication.Model
{
    /// <summary>
    /// Text recognition options sent with an uploaded document.
    /// </summary>
    public class OcrSettings
    {
        public string OcrPages { get; }
        public string OcrLanguages { get; }
        public bool SkipPagesHavingExistingExtractableText { get; }
        public bool SetPageOrientation { get; }
        public bool ShowFrames { get; }
        public bool ShowText { get; }

        /// <summary>
        /// Values are stored exactly as given, with no checks, so changing a setting means building
        /// a new instance.
        /// </summary>
        public OcrSettings(string ocrPages, string ocrLanguages, bool skipPagesHavingExistingExtractableText,
            bool setPageOrientation, bool showFrames, bool showText)
        {
            OcrPages = ocrPages;
            OcrLanguages = ocrLanguages;
            SkipPagesHavingExistingExtractableText = skipPagesHavingExistingExtractableText;
            SetPageOrientation = setPageOrientation;
            ShowFrames = showFrames;
            ShowText = showText;
        }
    }
}
