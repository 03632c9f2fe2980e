/*
 * Runs the RestAPI client against an in-process REST service stub and checks what reaches the stub
 * and what comes back through the callbacks. ServiceFixture starts one stub per test class and
 * calls API.Initialize against it. Each test adds records to the stub or reads them, starts one
 * API call, and waits on its callback. Because the stub and its records are shared by every test
 * in the class, tests compare counts against a value taken before the call. Tests that change a
 * stub flag put it back in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DocuSign.PrintDriverApplication.RestAPI;
using Stubs;
using Xunit;

namespace DocuSign.PrintDriverApplication.Tests
{
    /// <summary>
    /// Starts the REST service stand-in in this process and points RestAPI.API at it, as
    /// MainWindow does after sign-in.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Documents of this many bytes or more go through the chunked upload path; PsDocument
        /// sizes in the tests are chosen on either side of it.
        /// </summary>
        public const int ChunkThreshold = 4096;
        public const int ChunkSize = 1024;
        public readonly RestService Service = new RestService();
        /// <summary>
        /// A fresh temp folder per fixture, named with a GUID so concurrent runs do not share log
        /// files.
        /// </summary>
        private readonly string _logPath = Path.Combine(Path.GetTempPath(), "restapi-tests-" + Guid.NewGuid().ToString("N"));

        public ServiceFixture()
        {
            // The folder is created before Initialize, which receives it as the log location.
            Directory.CreateDirectory(_logPath);
            // The two chunk constants are passed here, so the expected part counts in the tests
            // follow from them.
            API.Initialize(Service.BaseUri, Service.AccountId, _logPath, (int)Logger.Levels.ERROR, null, null, null, "integrator-key", "1.0.0", "v2.1",
                ChunkThreshold, ChunkSize, 2);
        }

        public void Dispose()
        {
            // The service is disposed before the log folder is deleted recursively.
            Service.Dispose();
            Directory.Delete(_logPath, true);
        }
    }

    /// <summary>
    /// With IClassFixture, xUnit builds ServiceFixture once and passes the same instance to each
    /// test in this class.
    /// </summary>
    public class RestApiTests : IClassFixture<ServiceFixture>
    {
        private readonly RestService _service;
        private readonly string _token;

        public RestApiTests(ServiceFixture fixture)
        {
            _service = fixture.Service;
            _token = _service.AccessToken;
        }

        [Fact]
        public void SignInlineSendsTheEnvelopeAndGivesItsConsoleUrl()
        {
            byte[] content = PsDocument(500);
            // The upload count is taken before the call; an equal count afterwards shows that 500
            // bytes stayed under the 4096 threshold and went inline.
            int uploads = _service.ChunkedUploads.Count;
            string url = Call<string>((ok, error) => API.SendToSign("signer@example.com", "A Signer", "Please sign", "contract.ps", content, (uint)content.Length, null,
                _token, u => ok(u), error, p => { }, new StringBuilder(), 64));

            // The envelope is found by its id appearing in the returned console URL. Single fails
            // if no envelope matches, or if more than one does.
            var envelope = _service.Envelopes.Values.Single(e => url.Contains(e.Id));
            Assert.EndsWith("&manualidr=1", url);
            Assert.Equal("sent", envelope.Status);
            Assert.Equal("signer@example.com", (string)envelope.Definition.SelectToken("recipients.signers[0].email"));
            Assert.Equal("contract.ps", envelope.Documents[1].Name);
            Assert.Equal(content, envelope.Documents[1].Bytes);
            Assert.Equal(uploads, _service.ChunkedUploads.Count);
        }

        [Fact]
        public void SignAtTheThresholdUploadsInChunks()
        {
            // 4096 + 2500 = 6596 bytes, which is past the threshold and not a whole number of
            // 1024-byte chunks.
            byte[] content = PsDocument(ServiceFixture.ChunkThreshold + 2500);
            string url = Call<string>((ok, error) => API.SendToSign("signer@example.com", "A Signer", "Big one", "big.ps", content, (uint)content.Length, null,
                _token, u => ok(u), error, p => { }, new StringBuilder(), 64));

            var envelope = _service.Envelopes.Values.Single(e => url.Contains(e.Id));
            var upload = _service.ChunkedUploads.Values.Single(u => u.Uri == (string)envelope.Definition.SelectToken("documents[0].remoteUrl"));
            // 6596 / 1024 = 6.44, so six full chunks plus a 452-byte tail make 7 parts.
            Assert.Equal(7, upload.Parts.Count);
            Assert.Equal(content, upload.Bytes);
            Assert.Equal(content, envelope.Documents[1].Bytes);
            Assert.EndsWith("&manualidr=1", url);
        }

        [Fact]
        public void AChunkThatFailsEveryAttemptFailsTheUpload()
        {
            byte[] content = PsDocument(ServiceFixture.ChunkThreshold + 2500);
            int envelopes = _service.Envelopes.Count;
            // The stub is made to fail chunk 6. It is reset to -1 in finally, so later tests on
            // the shared stub upload normally.
            _service.FailingChunk = 6;
            try
            {
                Assert.Equal("INTERNAL_SERVER_ERROR", Failure((ok, error) => API.SendToNewEnvelope("big.ps", content, (uint)content.Length, null, _token,
                    e => ok(), error, p => { }, new StringBuilder(), 64)));
            }
            finally
            {
                _service.FailingChunk = -1;
            }
            // An unchanged envelope count shows that no envelope was created after the upload
            // failed.
            Assert.Equal(envelopes, _service.Envelopes.Count);
        }

        [Fact]
        public void NewEnvelopeGivesItsId()
        {
            byte[] content = PsDocument(300);
            string id = Call<string>((ok, error) => API.SendToNewEnvelope("draft.ps", content, (uint)content.Length, null, _token, e => ok(e), error, p => { },
                new StringBuilder(), 64));

            Assert.Equal("created", _service.Envelopes[id].Status);
            Assert.Equal(content, _service.Envelopes[id].Documents[1].Bytes);
        }

        [Fact]
        public void ExistingEnvelopeReceivesTheDocument()
        {
            // The envelope is placed directly in the stub with one document, so the call must add
            // document 2 next to it.
            var envelope = new StoredEnvelope { Id = Guid.NewGuid().ToString(), Status = "created" };
            envelope.Documents[1] = new StoredDocument { DocumentId = 1, Name = "first.ps", Bytes = PsDocument(200) };
            _service.Envelopes[envelope.Id] = envelope;
            byte[] content = PsDocument(300);

            // The quotes in the name check that the name reaches the stub unchanged.
            Call<bool>((ok, error) => API.SendToExistingEnvelope(envelope.Id, "appendix \"final\".ps", 2, content, (uint)content.Length, null, _token, () => ok(true), error,
                p => { }, new StringBuilder(), 64));

            // A count of two shows that document 1 was kept.
            Assert.Equal(2, envelope.Documents.Count);
            Assert.Equal("appendix \"final\".ps", envelope.Documents[2].Name);
            Assert.Equal(content, envelope.Documents[2].Bytes);
        }

        [Fact]
        public void NewTemplateGivesItsId()
        {
            byte[] content = PsDocument(300);
            string id = Call<string>((ok, error) => API.SendToNewTemplate("Lease", "lease.ps", content, (uint)content.Length, null, _token, t => ok(t), error,
                p => { }, new StringBuilder(), 64));

            Assert.Equal("Lease", _service.Templates[id].Name);
            Assert.Equal(content, _service.Templates[id].Documents[1].Bytes);
        }

        [Fact]
        public void ModifyTemplateReplacesTheDocument()
        {
            var template = AddTemplate("Invoice");
            byte[] content = PsDocument(300);

            Call<bool>((ok, error) => API.ModifyTemplate(template.Id, 1, "invoice-2.ps", content, (uint)content.Length, null, null, false, _token,
                () => ok(true), error, p => { }, new StringBuilder(), 64));

            // Single shows that document 1 was replaced, not added next to.
            Assert.Single(template.Documents);
            Assert.Equal("invoice-2.ps", template.Documents[1].Name);
            Assert.Equal(content, template.Documents[1].Bytes);
        }

        [Fact]
        public void TemplateSearchSendsTheEscapedTextAndGivesTheTemplates()
        {
            var match = AddTemplate("Discount 50% form");
            AddTemplate("Discount 50 form");
            // Escaped as TemplateWindow does: a percent sign typed is \%, the ends are wildcards.
            string searchText = "%" + "50% form".Replace("%", "\\%") + "%";

            // Both templates contain "50" and "form". Only the one with a literal percent sign
            // should match "%50\% form%".
            var found = Call<Template[]>((ok, error) => API.SearchForTemplate(searchText, "all", "modified", -1, _token, (t, n) => ok(t), error,
                new StringBuilder(), 64));

            // Reads the query of the last /templates request the stub saw, to check that the
            // escaped text arrived unchanged.
            Assert.Equal(searchText, _service.Requests.Last(r => r.Path.EndsWith("/templates")).Query["search_text"]);
            var template = Assert.Single(found);
            Assert.Equal(match.Id, template.Id);
            Assert.Equal(match.Name, template.Name);
            Assert.Equal(match.Description, template.Description);
            // LastModified was stored as UtcNow, so the parsed date is converted to UTC before
            // comparing.
            Assert.Equal(match.LastModified, template.LastModifiedDate.ToUniversalTime());
            // A search with no match must give an empty array through onSuccess, not an error.
            Assert.Empty(Call<Template[]>((ok, error) => API.SearchForTemplate("%no such template%", "all", "modified", -1, _token, (t, n) => ok(t), error,
                new StringBuilder(), 64)));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TemplateDocumentsCountTheirPages(bool pagesAsNumber)
        {
            var template = AddTemplate("Pages");
            // The stub reports pages in another form while PagesAsNumber is set. Either way the
            // client must read the same count.
            _service.PagesAsNumber = pagesAsNumber;
            Document[] documents;
            try
            {
                documents = Call<Document[]>((ok, error) => API.GetTemplateDocuments(template.Id, _token, (d, n) => ok(d), error));
            }
            finally
            {
                // Restored in finally so the shared stub's default form is back for other tests.
                _service.PagesAsNumber = false;
            }

            var document = Assert.Single(documents);
            Assert.Equal(1, document.Id);
            Assert.Equal("Pages.ps", document.Name);
            Assert.Equal(2, document.NumPages);
        }

        [Fact]
        public void TemplateUrlOpensInEditMode()
        {
            var template = AddTemplate("Edit me");

            string url = Call<string>((ok, error) => API.RetrieveTemplateUrl(template.Id, _token, u => ok(u), error));

            // The URL must name the template and ask for edit mode (send=0) rather than send mode.
            Assert.Contains(template.Id, url);
            Assert.Contains("send=0", url);
            Assert.DoesNotContain("send=1", url);
        }

        [Fact]
        public void ServiceErrorsReachOnErrorWithTheirCode()
        {
            byte[] content = PsDocument(200);
            // A wrong token must bring the service's error code to onError.
            Assert.Equal("AUTHORIZATION_INVALID_TOKEN", Failure((ok, error) => API.SendToNewEnvelope("a.ps", content, (uint)content.Length, null, "wrong-token",
                e => ok(), error, p => { }, new StringBuilder(), 64)));
            // An unknown template id must also bring its error code to onError.
            Assert.Equal("UNKNOWN_TEMPLATE", Failure((ok, error) => API.GetTemplateDocuments(Guid.NewGuid().ToString(), _token, (d, n) => ok(), error)));
        }

        [Fact]
        public void CancelRequestEndsAPendingCallWithoutSuccess()
        {
            byte[] content = PsDocument(200);
            bool called = false;
            int requests = _service.Requests.Count;
            int answered = _service.Answered;
            var id = new StringBuilder();
            var searchId = new StringBuilder();
            // The gate is reset to hold the stub's answers. That keeps both calls pending while
            // they are cancelled.
            _service.Gate.Reset();
            try
            {
                // The StringBuilder passed in receives the request id that CancelRequest takes
                // below. Both callbacks set the same flag, so any callback at all fails the test.
                API.SendToNewEnvelope("a.ps", content, (uint)content.Length, null, _token, e => called = true, (c, m) => called = true, p => { }, id, 64);
                API.SearchForTemplate("%a%", "all", "modified", -1, _token, (t, n) => called = true, (c, m) => called = true, searchId, 64);
                // Waits until both requests have reached the stub, so the cancels act on calls
                // that are in flight.
                WaitUntil(() => _service.Requests.Count > requests + 1);
                API.CancelRequest(id.ToString());
                API.CancelRequest(searchId.ToString());
                // A second cancel of the same id is ignored.
                API.CancelRequest(searchId.ToString());
            }
            finally
            {
                // Set in finally, so the stub does not stay blocked for later tests if a cancel
                // throws.
                _service.Gate.Set();
            }

            // Waits until the stub has answered both held requests.
            WaitUntil(() => _service.Answered > answered + 1);
            // Gives a late callback time to run before checking that none came.
            Thread.Sleep(500);
            Assert.False(called);
        }

        private StoredTemplate AddTemplate(string name)
        {
            // Stored with one document of id 1, so the template-document and modify tests can
            // expect that id.
            var template = new StoredTemplate { Id = Guid.NewGuid().ToString(), Name = name, Description = name + " text", LastModified = DateTime.UtcNow };
            template.Documents[1] = new StoredDocument { DocumentId = 1, Name = name + ".ps", Bytes = PsDocument(200) };
            _service.Templates[template.Id] = template;
            return template;
        }

        /// <summary>A two-page PostScript document of the given size, unlike any other.</summary>
        private static byte[] PsDocument(int size)
        {
            // The header is about 78 characters and then padded with 'x' to the size; sizes under
            // that length are not padded. ASCII gives one byte per character, so the array length
            // equals the size. The GUID line makes every document's bytes differ.
            return Encoding.ASCII.GetBytes(("%!PS-Adobe-3.0\n%%Page: 1 1\n% " + Guid.NewGuid() + "\n%%Page: 2 2\n").PadRight(size, 'x'));
        }

        /// <summary>Starts a callback form of the API and gives what reached its onSuccess.</summary>
        private static T Call<T>(Action<Action<T>, API.ErrorDelegate> start)
        {
            // Callbacks may come from other threads; the task carries the first one back to the
            // test thread.
            var done = new TaskCompletionSource<T>();
            // TrySet keeps only the first callback. An error is stored as an exception, so reading
            // Result below throws and fails the test.
            start(value => done.TrySetResult(value), (code, message) => done.TrySetException(new Exception(code + ": " + message)));
            // If nothing arrives within 60 seconds the test fails instead of hanging.
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(60)), "No callback came.");
            return done.Task.Result;
        }

        /// <summary>Starts a callback form of the API and gives the error code that reached onError.</summary>
        private static string Failure(Action<Action, API.ErrorDelegate> start)
        {
            var done = new TaskCompletionSource<string>();
            // A success is recorded as "no error", so the caller's comparison with an error code
            // fails with a readable value.
            start(() => done.TrySetResult("no error"), (code, message) => done.TrySetResult(code));
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(60)), "No error came.");
            return done.Task.Result;
        }

        private static void WaitUntil(Func<bool> condition)
        {
            // Polls the condition every 20 ms and fails the test after 30 seconds.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out waiting.");
                Thread.Sleep(20);
            }
        }
    }
}
