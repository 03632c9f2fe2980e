/*
 * Holds a template's identifying and descriptive fields for display; Dots is read-only and always
 * returns three periods.
 */
using System;

namespace DocuSign.PrintDriverApplication.ViewModel
{
    public class TemplateViewModel
    {
        #region public fields

        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Dots => "...";
        public DateTime LastModifiedDate { get; set; }

        #endregion
    }
}
