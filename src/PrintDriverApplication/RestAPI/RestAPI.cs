using System;

namespace DocuSign.PrintDriverApplication.RestAPI
{
    /// <summary>
    /// Represents a template for the purpose of searching
    /// </summary>
    public struct Template
    {
        /// <summary>
        /// The GUID of the template
        /// </summary>
        public string Id;

        /// <summary>
        /// The name of the template
        /// </summary>
        public string Name;

        /// <summary>
        /// The description of the template
        /// </summary>
        public string Description;

        /// <summary>
        /// The date when the template was last modified
        /// </summary>
        public DateTime LastModifiedDate;
    }

    /// <summary>
    /// Represents a document for the purpose of retrieving a document in a template
    /// </summary>
    public struct Document
    {
        /// <summary>
        /// The GUID of the document
        /// </summary>
        public int Id;

        /// <summary>
        /// The name of the document
        /// </summary>
        public string Name;

        /// <summary>
        /// The number of pages in the document
        /// </summary>
        public int NumPages;
    }
}
