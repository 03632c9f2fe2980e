// Stand-in for the e-signature REST service that RestAPI.API (src/PrintDriverApplication/RestAPI/API.cs) calls.
// It is a small HttpListener server on 127.0.0.1 and a free port, started inside the test process.
// Every call lives under {BaseUri}/restapi/{version}/accounts/{AccountId}/ and does the work the
// program expects of it: envelopes, templates and their documents, console and edit views, chunked
// uploads. What it receives is kept in memory so that tests can read it back. Errors are answered
// as JSON { "errorCode": ..., "message": ... }, the shape API.cs parses.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    /// <summary>
    /// Runs an in-memory HTTP server on a loopback port, found by briefly opening a TCP listener on
    /// port 0, which stores envelopes, templates and chunked uploads in public dictionaries that
    /// tests can read. A background thread accepts connections and hands each one to the thread
    /// pool. Handle reads the body, records the request, waits on Gate, then calls Route under the
    /// same lock. Route checks the bearer token and account, then picks a handler from the method,
    /// the first segment after the account and the segment count. Handlers throw ServiceError for a
    /// status and code, and any other exception answers 400. Answered counts requests once their
    /// handling ends, even when the reply could not be written. Documents come either from
    /// multipart file parts matched by documentid or from committed chunked uploads found by their
    /// URI.
    /// </summary>
    public class StoredDocument
    {
        public int DocumentId;
        public string Name;
        public string FileExtension;
        public byte[] Bytes;
    }

    public class StoredEnvelope
    {
        public string Id;
        public string Status;
        public JObject Definition;
        public readonly Dictionary<int, StoredDocument> Documents = new Dictionary<int, StoredDocument>();
    }

    public class StoredTemplate
    {
        public string Id;
        public string Name;
        public string Description;
        public DateTime LastModified;
        public readonly Dictionary<int, StoredDocument> Documents = new Dictionary<int, StoredDocument>();
    }

    public class ChunkedUpload
    {
        public string Id;
        public string Uri;
        public readonly Dictionary<int, byte[]> Parts = new Dictionary<int, byte[]>();
        /// <summary>The reassembled content, set by the commit.</summary>
        public byte[] Bytes;
    }

    public class RecordedRequest
    {
        public string Method;
        public string Path;
        public NameValueCollection Query;
        public NameValueCollection Headers;
    }

    public class RestService : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();
        private DateTime _lastStamp;
        private int _answered;

        public string BaseUri { get; }
        public string AccountId { get; } = Guid.NewGuid().ToString();
        public string AccessToken { get; set; } = Guid.NewGuid().ToString("N");
        /// <summary>Template documents give their pages as a number instead of an array of pages.</summary>
        public bool PagesAsNumber { get; set; }
        /// <summary>The PUT of the chunk with this sequence number fails with a server error.</summary>
        public int FailingChunk { get; set; } = -1;
        /// <summary>Requests are recorded, then wait here before they are answered.</summary>
        public ManualResetEventSlim Gate { get; } = new ManualResetEventSlim(true);

        public readonly Dictionary<string, StoredEnvelope> Envelopes = new Dictionary<string, StoredEnvelope>();
        public readonly Dictionary<string, StoredTemplate> Templates = new Dictionary<string, StoredTemplate>();
        public readonly Dictionary<string, ChunkedUpload> ChunkedUploads = new Dictionary<string, ChunkedUpload>();
        public readonly List<RecordedRequest> Requests = new List<RecordedRequest>();
        public int Answered => Volatile.Read(ref _answered);

        public RestService()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUri = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUri + "/");
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            Gate.Set();
            _listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            int status = 200;
            JObject answer;
            try
            {
                byte[] body;
                using (var stream = new MemoryStream())
                {
                    request.InputStream.CopyTo(stream);
                    body = stream.ToArray();
                }
                lock (_lock)
                {
                    Requests.Add(new RecordedRequest { Method = request.HttpMethod, Path = request.Url.AbsolutePath, Query = request.QueryString, Headers = request.Headers });
                }
                // The real service has no such hold. Here every request is already in Requests
                // before it blocks on Gate, so a test can see a call that has not been answered
                // yet.
                Gate.Wait();
                lock (_lock)
                {
                    answer = Route(request.HttpMethod, request.Url.AbsolutePath, request.QueryString, request.Headers["Authorization"], request.ContentType, body);
                }
            }
            catch (ServiceError e)
            {
                status = e.Status;
                answer = new JObject { ["errorCode"] = e.Code, ["message"] = e.Message };
            }
            catch (Exception e)
            {
                status = 400;
                answer = new JObject { ["errorCode"] = "INVALID_REQUEST_BODY", ["message"] = e.Message };
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch
            {
                // The client went away, for example after cancelling.
            }
            Interlocked.Increment(ref _answered);
        }

        private JObject Route(string method, string path, NameValueCollection query, string authorization, string contentType, byte[] body)
        {
            // The token is checked only by exact string comparison with AccessToken, unlike the
            // real service, which checks OAuth access tokens that it issued.
            if (authorization == null || !authorization.StartsWith("bearer ", StringComparison.OrdinalIgnoreCase) || authorization.Substring(7) != AccessToken)
            {
                throw new ServiceError(401, "AUTHORIZATION_INVALID_TOKEN", "The access token is not valid.");
            }
            string[] s = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (s.Length < 5 || s[0] != "restapi" || (s[1] != "v2" && s[1] != "v2.1") || s[2] != "accounts")
            {
                throw NotFound("NOT_FOUND", path);
            }
            if (s[3] != AccountId)
            {
                throw NotFound("UNKNOWN_ACCOUNT", s[3]);
            }
            string[] r = s.Skip(4).ToArray();
            string route = method + " " + r[0] + "/" + r.Length;

            switch (route)
            {
                case "POST envelopes/1": return CreateEnvelope(Read(contentType, body));
                case "PUT envelopes/3" when r[2] == "documents": return PutEnvelopeDocuments(r[1], Read(contentType, body));
                case "POST templates/1": return CreateTemplate(Read(contentType, body));
                case "GET templates/1": return SearchTemplates(query);
                case "PUT templates/4" when r[2] == "documents": return PutTemplateDocument(r[1], r[3], query, Read(contentType, body));
                case "GET templates/3" when r[2] == "documents": return TemplateDocuments(r[1]);
                case "POST templates/4" when r[2] == "views" && r[3] == "edit":
                    FindTemplate(r[1]);
                    return new JObject { ["url"] = $"{BaseUri}/templates/{r[1]}/edit?accountId={AccountId}&send=1" };
                case "POST views/2" when r[1] == "console": return ConsoleView(Read(contentType, body));
                case "POST chunked_uploads/1": return CreateChunkedUpload(Read(contentType, body));
                case "PUT chunked_uploads/3": return PutChunk(FindUpload(r[1]), r[2], Read(contentType, body));
                case "PUT chunked_uploads/2": return CommitChunkedUpload(FindUpload(r[1]));
                case "DELETE chunked_uploads/2":
                    ChunkedUploads.Remove(FindUpload(r[1]).Id);
                    return new JObject { ["chunkedUploadId"] = r[1] };
            }
            throw NotFound("NOT_FOUND", method + " " + path);
        }

        private JObject CreateEnvelope(Body body)
        {
            string status = (string)body.Json["status"];
            if (status != "sent" && status != "created")
            {
                throw Invalid("INVALID_ENVELOPE_STATUS", "An envelope is created as 'sent' or 'created', not '" + status + "'.");
            }
            if (status == "sent" && !(body.Json.SelectTokens("recipients.signers[*].email").Any(e => !string.IsNullOrEmpty((string)e))))
            {
                throw Invalid("ENVELOPE_HAS_NO_SIGNER", "An envelope that is sent needs a signer with an email.");
            }
            var envelope = new StoredEnvelope { Id = Guid.NewGuid().ToString(), Status = status, Definition = body.Json };
            foreach (var document in ReadDocuments(body))
            {
                envelope.Documents[document.DocumentId] = document;
            }
            Envelopes[envelope.Id] = envelope;
            return new JObject { ["envelopeId"] = envelope.Id };
        }

        private JObject PutEnvelopeDocuments(string envelopeId, Body body)
        {
            if (!Envelopes.TryGetValue(envelopeId, out var envelope))
            {
                throw NotFound("UNKNOWN_ENVELOPE", envelopeId);
            }
            if (envelope.Status != "created")
            {
                throw Invalid("ENVELOPE_NOT_IN_DRAFT", "Envelope " + envelopeId + " is " + envelope.Status + " and takes no documents.");
            }
            foreach (var document in ReadDocuments(body))
            {
                envelope.Documents[document.DocumentId] = document;
            }
            return new JObject { ["envelopeId"] = envelopeId };
        }

        private JObject CreateTemplate(Body body)
        {
            var template = new StoredTemplate
            {
                Id = Guid.NewGuid().ToString(),
                Name = (string)body.Json.SelectToken("envelopeTemplateDefinition.name"),
                Description = (string)body.Json.SelectToken("envelopeTemplateDefinition.description"),
                LastModified = Stamp()
            };
            if (string.IsNullOrEmpty(template.Name))
            {
                throw Invalid("TEMPLATE_NAME_MISSING", "A template needs a name.");
            }
            foreach (var document in ReadDocuments(body))
            {
                template.Documents[document.DocumentId] = document;
            }
            Templates[template.Id] = template;
            return new JObject { ["templateId"] = template.Id };
        }

        private JObject PutTemplateDocument(string templateId, string documentId, NameValueCollection query, Body body)
        {
            var template = FindTemplate(templateId);
            if (query["is_envelope_definition"] != "true")
            {
                throw Invalid("INVALID_REQUEST_PARAMETER", "The document is read from an envelope definition only with is_envelope_definition=true.");
            }
            var document = ReadDocuments(body).FirstOrDefault(d => d.DocumentId.ToString() == documentId);
            if (document == null)
            {
                throw Invalid("DOCUMENT_ID_MISMATCH", "The body holds no document " + documentId + ".");
            }
            template.Documents[document.DocumentId] = document;
            template.LastModified = Stamp();
            return new JObject { ["templateId"] = templateId };
        }

        private JObject SearchTemplates(NameValueCollection query)
        {
            IEnumerable<StoredTemplate> found = Templates.Values;
            string userFilter = query["user_filter"];
            if (userFilter != null && userFilter != "all")
            {
                throw Invalid("INVALID_REQUEST_PARAMETER", "Unknown user_filter " + userFilter + ".");
            }
            string searchText = query["search_text"];
            if (searchText != null)
            {
                // % matches any run of characters, \% a percent sign itself.
                var pattern = new StringBuilder("^");
                for (int i = 0; i < searchText.Length; i++)
                {
                    if (searchText[i] == '\\' && i + 1 < searchText.Length && searchText[i + 1] == '%')
                    {
                        pattern.Append("%");
                        i++;
                    }
                    else
                    {
                        pattern.Append(searchText[i] == '%' ? ".*" : Regex.Escape(searchText[i].ToString()));
                    }
                }
                var regex = new Regex(pattern.Append("$").ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
                found = found.Where(t => regex.IsMatch(t.Name));
            }
            switch (query["order_by"])
            {
                case null:
                case "name": found = found.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase); break;
                case "modified": found = found.OrderByDescending(t => t.LastModified); break;
                default: throw Invalid("INVALID_REQUEST_PARAMETER", "Unknown order_by " + query["order_by"] + ".");
            }
            if (query["count"] != null)
            {
                found = found.Take(int.Parse(query["count"]));
            }
            var templates = new JArray(found.Select(t => new JObject
            {
                ["templateId"] = t.Id,
                ["name"] = t.Name,
                ["description"] = t.Description,
                ["lastModified"] = t.LastModified.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ")
            }));
            // Nothing found leaves envelopeTemplates out of the answer.
            var answer = new JObject();
            if (templates.Count > 0)
            {
                answer["envelopeTemplates"] = templates;
            }
            return answer;
        }

        private JObject TemplateDocuments(string templateId)
        {
            var documents = new JArray();
            foreach (var document in FindTemplate(templateId).Documents.Values.OrderBy(d => d.DocumentId))
            {
                int pages = CountPages(document.Bytes);
                documents.Add(new JObject
                {
                    ["documentId"] = document.DocumentId,
                    ["name"] = document.Name,
                    ["pages"] = PagesAsNumber ? (JToken)pages : new JArray(Enumerable.Range(1, pages).Select(n => new JObject { ["sequence"] = n }))
                });
            }
            return new JObject { ["templateDocuments"] = documents };
        }

        private JObject ConsoleView(Body body)
        {
            // An empty envelope id opens the console itself.
            string envelopeId = (string)body.Json["envelopeId"];
            string url = $"{BaseUri}/console/?accountId={AccountId}";
            if (!string.IsNullOrEmpty(envelopeId))
            {
                if (!Envelopes.ContainsKey(envelopeId))
                {
                    throw NotFound("UNKNOWN_ENVELOPE", envelopeId);
                }
                url += "&envelopeId=" + envelopeId;
            }
            return new JObject { ["url"] = url };
        }

        private JObject CreateChunkedUpload(Body body)
        {
            var upload = new ChunkedUpload { Id = Guid.NewGuid().ToString() };
            upload.Uri = $"{BaseUri}/restapi/v2.1/accounts/{AccountId}/chunked_uploads/{upload.Id}";
            upload.Parts[0] = FilePart(body).Bytes;
            ChunkedUploads[upload.Id] = upload;
            return UploadAnswer(upload);
        }

        private JObject PutChunk(ChunkedUpload upload, string sequence, Body body)
        {
            if (upload.Bytes != null)
            {
                throw Invalid("CHUNKED_UPLOAD_ALREADY_COMMITTED", "Chunked upload " + upload.Id + " is committed.");
            }
            if (!int.TryParse(sequence, out int index) || index < 0)
            {
                throw Invalid("INVALID_REQUEST_PARAMETER", "Bad sequence " + sequence + ".");
            }
            // The real service does not fail a chosen part on purpose. Here the PUT for the
            // sequence equal to FailingChunk always answers 500 and stores nothing, and other
            // parts are still stored.
            if (index == FailingChunk)
            {
                throw new ServiceError(500, "INTERNAL_SERVER_ERROR", "Part " + index + " was not stored.");
            }
            upload.Parts[index] = FilePart(body).Bytes;
            return UploadAnswer(upload);
        }

        private JObject CommitChunkedUpload(ChunkedUpload upload)
        {
            if (upload.Bytes == null)
            {
                int last = upload.Parts.Keys.Max();
                var missing = Enumerable.Range(0, last + 1).Where(i => !upload.Parts.ContainsKey(i)).ToList();
                if (missing.Count > 0)
                {
                    throw Invalid("CHUNKED_UPLOAD_INCOMPLETE", "Chunked upload " + upload.Id + " lacks part(s) " + string.Join(", ", missing) + ".");
                }
                upload.Bytes = Enumerable.Range(0, last + 1).SelectMany(i => upload.Parts[i]).ToArray();
            }
            return UploadAnswer(upload);
        }

        private static JObject UploadAnswer(ChunkedUpload upload)
        {
            return new JObject { ["chunkedUploadId"] = upload.Id, ["chunkedUploadUri"] = upload.Uri };
        }

        /// <summary>
        /// Reads the documents of a definition: a remoteUrl names a committed chunked upload,
        /// otherwise the file part whose content disposition carries the same documentid.
        /// </summary>
        private List<StoredDocument> ReadDocuments(Body body)
        {
            var documents = new List<StoredDocument>();
            if (!(body.Json["documents"] is JArray list) || list.Count == 0)
            {
                throw Invalid("NO_DOCUMENTS", "The request holds no documents.");
            }
            foreach (var entry in list)
            {
                int id = (int)entry["documentId"];
                var document = new StoredDocument { DocumentId = id, Name = (string)entry["name"], FileExtension = (string)entry["fileExtension"] };
                string remoteUrl = (string)entry["remoteUrl"];
                if (!string.IsNullOrEmpty(remoteUrl))
                {
                    var upload = ChunkedUploads.Values.FirstOrDefault(u => u.Uri == remoteUrl);
                    if (upload == null)
                    {
                        throw Invalid("UNKNOWN_CHUNKED_UPLOAD", "No chunked upload at " + remoteUrl + ".");
                    }
                    document.Bytes = upload.Bytes ?? throw Invalid("CHUNKED_UPLOAD_NOT_COMMITTED", "Chunked upload " + upload.Id + " is not committed.");
                }
                else
                {
                    var part = body.Files.FirstOrDefault(p => p.Parameter("documentid") == id.ToString())
                        ?? throw Invalid("DOCUMENT_CONTENT_MISSING", "No file part for document " + id + ".");
                    document.Bytes = part.Bytes;
                    document.Name = document.Name ?? part.Parameter("filename");
                }
                document.FileExtension = document.FileExtension ?? Path.GetExtension(document.Name ?? "").TrimStart('.');
                documents.Add(document);
            }
            return documents;
        }

        /// <summary>
        /// PostScript counts its %%Page: comments; XPS, a zip package, counts its fixed pages.
        /// </summary>
        private static int CountPages(byte[] bytes)
        {
            if (bytes.Length > 1 && bytes[0] == 'P' && bytes[1] == 'K')
            {
                using (var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
                {
                    return zip.Entries.Count(e => e.FullName.EndsWith(".fpage", StringComparison.OrdinalIgnoreCase));
                }
            }
            return Regex.Matches(Encoding.GetEncoding("iso-8859-1").GetString(bytes), "^%%Page:", RegexOptions.Multiline).Count;
        }

        private static Part FilePart(Body body)
        {
            return body.Files.FirstOrDefault() ?? throw Invalid("DOCUMENT_CONTENT_MISSING", "The request holds no file part.");
        }

        private StoredTemplate FindTemplate(string id)
        {
            return Templates.TryGetValue(id, out var template) ? template : throw NotFound("UNKNOWN_TEMPLATE", id);
        }

        private ChunkedUpload FindUpload(string id)
        {
            return ChunkedUploads.TryGetValue(id, out var upload) ? upload : throw NotFound("UNKNOWN_CHUNKED_UPLOAD", id);
        }

        private DateTime Stamp()
        {
            var now = DateTime.UtcNow;
            _lastStamp = now > _lastStamp ? now : _lastStamp.AddTicks(1);
            return _lastStamp;
        }

        private static ServiceError NotFound(string code, string what)
        {
            return new ServiceError(404, code, "Not found: " + what);
        }

        private static ServiceError Invalid(string code, string message)
        {
            return new ServiceError(400, code, message);
        }

        /// <summary>
        /// The body as JSON alone, or as multipart: the JSON part first, then file parts.
        /// </summary>
        private static Body Read(string contentType, byte[] bytes)
        {
            if (contentType == null || !contentType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
            {
                return new Body { Json = JObject.Parse(Encoding.UTF8.GetString(bytes)) };
            }
            var boundary = Regex.Match(contentType, "boundary=\"?([^\";]+)\"?");
            if (!boundary.Success)
            {
                throw Invalid("INVALID_MULTIPART", "The multipart body has no boundary.");
            }
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary.Groups[1].Value);
            byte[] blank = Encoding.ASCII.GetBytes("\r\n\r\n");
            var parts = new List<Part>();
            int at = IndexOf(bytes, delimiter, 0);
            while (at >= 0 && at + delimiter.Length + 1 < bytes.Length && bytes[at + delimiter.Length] != '-')
            {
                int start = at + delimiter.Length + 2;
                int next = IndexOf(bytes, delimiter, start);
                int headersEnd = IndexOf(bytes, blank, start);
                if (next < 0 || headersEnd < 0 || headersEnd > next)
                {
                    throw Invalid("INVALID_MULTIPART", "A multipart part is not terminated.");
                }
                var part = new Part { Bytes = new byte[next - 2 - (headersEnd + 4)] };
                Array.Copy(bytes, headersEnd + 4, part.Bytes, 0, part.Bytes.Length);
                foreach (var line in Encoding.UTF8.GetString(bytes, start, headersEnd - start).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int colon = line.IndexOf(':');
                    part.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
                parts.Add(part);
                at = next;
            }
            if (parts.Count == 0)
            {
                throw Invalid("INVALID_MULTIPART", "The multipart body has no parts.");
            }
            return new Body { Json = JObject.Parse(Encoding.UTF8.GetString(parts[0].Bytes)), Files = parts.Skip(1).ToList() };
        }

        private static int IndexOf(byte[] bytes, byte[] pattern, int from)
        {
            for (int i = from; i <= bytes.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && bytes[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }

        private class Body
        {
            public JObject Json;
            public List<Part> Files = new List<Part>();
        }

        private class Part
        {
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public byte[] Bytes;

            /// <summary>A parameter of the content disposition, such as filename or documentid.</summary>
            public string Parameter(string name)
            {
                Headers.TryGetValue("Content-Disposition", out var disposition);
                var match = Regex.Match(disposition ?? "", ";\\s*" + name + "\\s*=\\s*(\"([^\"]*)\"|[^;\\s]*)", RegexOptions.IgnoreCase);
                return !match.Success ? null : match.Groups[2].Success ? match.Groups[2].Value : match.Groups[1].Value;
            }
        }

        private class ServiceError : Exception
        {
            public readonly int Status;
            public readonly string Code;

            public ServiceError(int status, string code, string message) : base(message)
            {
                Status = status;
                Code = code;
            }
        }
    }
}
