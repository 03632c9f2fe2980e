using System;
using System.Text;
using DocuSign.PrinterDriverApplication;
using Newtonsoft.Json;

namespace DocuSign.PrintDriverApplication.Model
{
    /// <summary>
    /// A document received from the print driver together with what is to be done with it.
    /// </summary>
    public class PrintJob
    {
        public string Name { get; set; }
        public byte[] Content { get; set; }
        public PrintAction Type { get; set; }
        public Guid EnvelopeId { get; set; }
        public int TemplateDocumentId { get; set; }
        public DateTime DateCreated { get; set; } = DateTime.Now;
        public bool UseOcr { get; set; }
        public OcrSettings OcrSettings { get; set; }

        /// <summary>
        /// Serializes the job for WM_COPYDATA; Parse reads it back.
        /// </summary>
        public byte[] GetBytes()
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this));
        }

        public static PrintJob Parse(byte[] data)
        {
            return JsonConvert.DeserializeObject<PrintJob>(Encoding.UTF8.GetString(data));
        }
    }
}
