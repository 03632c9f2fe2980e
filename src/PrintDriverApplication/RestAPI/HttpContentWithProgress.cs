using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace DocuSign.PrintDriverApplication.RestAPI
{
    /// <summary>
    /// Sends the wrapped content in blocks and reports (bytes sent, total bytes) after each block.
    /// </summary>
    public class HttpContentWithProgress : HttpContent
    {
        private const int BlockSize = 16 * 1024;

        private readonly HttpContent _content;
        private readonly Action<long, long> _onProgress;

        public HttpContentWithProgress(HttpContent content, Action<long, long> onProgress)
        {
            _content = content;
            _onProgress = onProgress;

            // The wrapper goes on the wire in place of the content, so it carries its headers
            // (the multipart boundary among them).
            foreach (var header in content.Headers)
            {
                Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            byte[] data = await _content.ReadAsByteArrayAsync();
            int sent = 0;
            while (sent < data.Length)
            {
                int count = Math.Min(BlockSize, data.Length - sent);
                await stream.WriteAsync(data, sent, count);
                sent += count;
                _onProgress(sent, data.Length);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            long? contentLength = _content.Headers.ContentLength;
            length = contentLength ?? -1;
            return contentLength.HasValue;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _content.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
