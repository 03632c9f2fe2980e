/*
 * Holds a template document's numeric id, display name and page count.
 */
namespace DocuSign.PrintDriverApplication.ViewModel
{
    public class TemplateDocumentViewModel
    {
        #region public properties

        public int Id { get; set; }
        public string Name { get; set; }
        public int NumPages { get; set; }

        #endregion
    }
}
