using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;

namespace DocuSign.PrintDriverApplication.RestAPI
{
    /// <summary>
    /// A request body or multipart part: either an object sent as JSON, or file bytes with their
    /// content type and content disposition.
    /// </summary>
    public class DocuSignHttpContent : ByteArrayContent
    {
        public DocuSignHttpContent(object value)
            : base(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)))
        {
            Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }

        public DocuSignHttpContent(byte[] content, string contentType, string contentDisposition)
            : this(content, 0, content.Length, contentType, contentDisposition)
        {
        }

        /// <summary>
        /// A part holding count bytes of content from offset on, as one chunk of a chunked upload.
        /// </summary>
        public DocuSignHttpContent(byte[] content, int offset, int count, string contentType, string contentDisposition)
            : base(content, offset, count)
        {
            Headers.ContentType = new MediaTypeHeaderValue(contentType);
            // Set as given, unparsed: a document name may hold a double quote.
            Headers.TryAddWithoutValidation("Content-Disposition", contentDisposition);
        }
    }
}
