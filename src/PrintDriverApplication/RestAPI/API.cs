/*
 * Wraps the DocuSign eSignature REST API for a print driver. It can send a printed PostScript or
 * XPS document for signing, put it in a draft envelope, add it to an existing envelope, create a
 * template from it or replace a template document, and it can also search templates, list template
 * documents and build console or edit view URLs. Initialize must run first, because it fills the
 * static state that every request reads: base URI, account, logger, the shared HttpClient, chunk
 * settings and the semaphore. Each void overload runs its async twin on the thread pool, registers
 * a cancellation id for the caller and reports through callbacks. Documents at or above the chunk
 * threshold go through UploadChunkedData and are then referenced by remoteUrl; smaller ones go as
 * one multipart body. Every call passes through CreateDocuSignRequest, which builds the account
 * URL, logs both directions, parses the JSON reply and throws ApiException on an error status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using DocuSign.PrintDriverApplication.Model;
using DocuSign.PrintDriverApplication.RestAPI;
using Newtonsoft.Json.Linq;

namespace DocuSign.PrintDriverApplication.RestAPI
{
    /// <summary>
    /// Static, so all settings, the HttpClient, the semaphore and the token table are shared by
    /// every caller in the process.
    /// </summary>
    public static class API
    {
        /// <summary>
        /// Prefix of every request URL; CreateDocuSignRequest appends
        /// "/restapi/{version}/accounts/{account}/" and the endpoint to it.
        /// </summary>
        private static string _baseUri;
        private static string _accountId;
        /// <summary>
        /// Written to by every request and by the chunk tasks; it is null until SetLogPath or
        /// Initialize runs.
        /// </summary>
        private static Logger _logger;
        private static string _integratorKey;
        /// <summary>
        /// When non-empty, each request carries the header X-DocuSign-Application set to "DSPD "
        /// plus this value.
        /// </summary>
        private static string _versionNumber;
        /// <summary>
        /// Bytes per chunk; UploadChunkedData lowers it to the document length when the document is
        /// smaller.
        /// </summary>
        private static int _chunkSize;
        /// <summary>
        /// One client for all requests, replaced each time Initialize runs; it carries the proxy
        /// settings when a proxy was given.
        /// </summary>
        private static HttpClient _client;
        /// <summary>
        /// Content whose length is equal to or above this value takes the chunked path. With a
        /// threshold of 1000, a 1000-byte document is chunked, while a 999-byte one goes in a
        /// single multipart request.
        /// </summary>
        private static int _chunkThreshold;
        /// <summary>
        /// Guards _cancellationTokens, which the callback overloads write and CancelRequest reads
        /// from other threads.
        /// </summary>
        private static readonly object _cancellationTokenLocker = new object();
        /// <summary>
        /// Counts chunk PUTs in flight across all uploads at once, because it is static; the first
        /// chunk's POST does not take a slot.
        /// </summary>
        private static SemaphoreSlim _semaphore;
        /// <summary>
        /// Maps the GUID strings given to callers to their token sources. Entries are added after
        /// their task starts and are set to null, not removed, on cancel.
        /// </summary>
        private static readonly Dictionary<string, CancellationTokenSource> _cancellationTokens = new Dictionary<string, CancellationTokenSource>();
        /// <summary>
        /// Path segment of the API version; the apiVersion argument of Initialize replaces this
        /// default.
        /// </summary>
        private static string _apiVersion = "v2.1";
        /// <summary>
        /// Milliseconds UploadChunkedData waits for the parallel chunk tasks before throwing
        /// TimeoutException.
        /// </summary>
        private static int _timeout;

        /// <summary>
        /// Affects only requests built after this call; the HttpClient and other settings stay as
        /// they were.
        /// </summary>
        public static void SetBaseUri(string baseUri)
        {
            _baseUri = baseUri;
        }

        public static void SetAccountId(string accountId)
        {
            _accountId = accountId;
        }

        /// <summary>
        /// Here logPath is used as the whole log file path, while Initialize treats its logPath as
        /// a folder. The int is cast to Logger.Levels as is.
        /// </summary>
        public static void SetLogPath(string logPath, int logLevel)
        {
            _logger = new Logger(logPath, (Logger.Levels) logLevel);
        }

        /// <summary>
        /// Must be called before any request. Calling it again replaces the client and the
        /// semaphore, and chunk tasks already waiting keep the old semaphore.
        /// </summary>
        public static void Initialize(string baseUri, string accountId, string logPath, int logLevel, string proxy, string proxyUser,
            string proxyPassword, string integratorKey, string versionNumber, string apiVersion, int chunkThreshold, int chunkSize,
            int maxThreads, int timeout = 300)
        {
            _baseUri = baseUri;
            _accountId = accountId;
            // The log file DocuSign.PrintDriverApplication.txt goes inside the logPath folder,
            // joined with a backslash.
            _logger = new Logger(logPath + "\\DocuSign.PrintDriverApplication.txt", (Logger.Levels)logLevel);
            _integratorKey = integratorKey;
            _versionNumber = versionNumber;
            _chunkSize = chunkSize;
            _chunkThreshold = chunkThreshold;
            _apiVersion = apiVersion;
            // A proxy is used only when the string is neither null nor empty; it authenticates
            // with proxyUser and proxyPassword rather than the Windows credentials, and local
            // addresses are not bypassed.
            if (proxy != null && proxy != "")
            {
                var clientHandler = new HttpClientHandler()
                {
                    Proxy = new WebProxy(proxy, false)
                    {
                        UseDefaultCredentials = false,
                        Credentials = new NetworkCredential(proxyUser, proxyPassword)
                    },
                    PreAuthenticate = true,
                    UseDefaultCredentials = false,
                };
                _client = new HttpClient(clientHandler);
            }
            else
            {
                _client = new HttpClient();
            }
            // Each single request is capped at 120 seconds, whatever the timeout argument is. A
            // request that runs over ends in a TaskCanceledException whose token was not cancelled
            // by CancelRequest.
            _client.Timeout = new TimeSpan(0, 0, 120);
            // The timeout argument is in seconds, so the default 300 gives 300000 ms, five minutes
            // for all chunk tasks of one upload.
            _timeout = timeout * 1000;

            // maxThreads is the starting count, so at most that many chunk PUTs hold a slot at a
            // time.
            _semaphore = new SemaphoreSlim(maxThreads);
        }

        /// <summary>
        /// Returns at once. The upload runs on a pool thread, and its outcome arrives only through
        /// onSuccess (the console URL) or onError, with progress given to onProgress. The document
        /// bytes come from content.
        /// </summary>
        public static void SendToSign(string userEmail, string userName, string envelopeName, string documentName, byte[] content, uint contentSize,
            string checksum, string accessToken, SentToSignSuccessDelegate onSuccess, ErrorDelegate onError, ProgressDelegate onProgress, StringBuilder cancellationTokenId,
            uint cancellationTokenIdCapacity, OcrSettings ocrSettings = null)
        {
            // The source is made before the task starts, so the lambda can check
            // cts.IsCancellationRequested when a cancellation exception arrives.
            var id = GenerateCancellationToken();
            var cts = id.Item2;
            Task.Run(async () =>
            {
                try
                {
                    // Progress values run from 0 to 100 and are passed to onProgress as they
                    // arrive.
                    var url = await SendToSign(userEmail, userName, envelopeName, documentName, content, accessToken, (progress) => onProgress(progress), cts.Token, ocrSettings: ocrSettings);
                    onSuccess?.Invoke(url);
                }
                // Only a cancel asked for through CancelRequest ends quietly; the client's timeout
                // also cancels the task, and is reported below.
                catch (TaskCanceledException) when (cts.IsCancellationRequested)
                {
                }
                catch (TimeoutException e)
                {
                    // The chunk wait in UploadChunkedData throws TimeoutException; it is reported
                    // with the code "timeout" and then rethrown, which faults the background task.
                    onError?.Invoke("timeout", e.Message);
                    throw;
                }
                catch (ApiException e)
                {
                    // ApiException carries the errorCode and message taken from the server's JSON
                    // error body.
                    onError?.Invoke(e.Code, e.Message);
                }
                catch (Exception e)
                {
                    // Other failures use the code "Exception" with a capital E here, while the
                    // other wrappers send lowercase "exception".
                    onError?.Invoke("Exception", e.Message);
                }
            });

            // Registration comes after Task.Run, so CancelRequest can only find this id once the
            // method has appended it for the caller.
            AddCancellationToken(id.Item1, id.Item2);
            // Appends the 36-character GUID string; the caller passes it to CancelRequest to stop
            // this upload.
            cancellationTokenId.Append(id.Item1);
        }

        /// <summary>
        /// Creates an envelope with status "sent" whose only signer is the given user, then returns
        /// the console URL for it. Progress goes 0 to 75 during upload, 90 after the envelope
        /// exists and 100 once the URL is fetched.
        /// </summary>
        public static async Task<string> SendToSign(string userEmail, string userName, string envelopeName, string documentName, byte[] content, string accessToken,
            Action<double> progress, CancellationToken cancellationToken, OcrSettings ocrSettings = null)
        {
            string chunkedUploadUri;
            if (content.Length >= _chunkThreshold)
            {
                _logger.Log(Logger.Levels.TRACE, $"SendToSign - {documentName} ({content.Length}) - chunked upload");
                // Chunk progress is already scaled to 0–75 by UploadChunkedData and is passed
                // through unchanged.
                chunkedUploadUri = await UploadChunkedData(documentName, content, accessToken, _chunkSize, cancellationToken, (p) => { progress(p); });
                progress(75);

                // A JSON-only body: the document is not sent again here, only referred to by the
                // remoteUrl that the chunked upload returned.
                var envelopeResponse = await CreateDocuSignRequest(HttpMethod.Post, "envelopes", accessToken,cancellationToken, content: new DocuSignHttpContent(
                    new
                    {
                        status = "sent",
                        emailSubject = envelopeName,
                        documents = new[]
                        {
                            new
                            {
                                // Document 1 is the only document. documentBase64 is null when
                                // ocrSettings is null; otherwise it holds a one-element array of
                                // the OCR options.
                                name = documentName,
                                documentId = 1,
                                documentBase64 = ocrSettings == null ? null : new object[] { new { ocrPages = ocrSettings.OcrPages, ocrLanguages = ocrSettings.OcrLanguages, skipPagesHavingExistingExtractableText = ocrSettings.SkipPagesHavingExistingExtractableText, setPageOrientation = ocrSettings.SetPageOrientation, showFrames = ocrSettings.ShowFrames, showText = ocrSettings.ShowText } },
                                remoteUrl = chunkedUploadUri
                            }
                        },
                        customFields = new
                        {
                            listCustomFields = new[]
                            {
                                new
                                {
                                    // A hidden, optional list custom field tags the envelope with
                                    // AppName set to DocuSignIt.
                                    name = "AppName",
                                    value = "DocuSignIt",
                                    required = "False",
                                    show = "False"
                                }
                            }
                        },
                        recipients = new
                        {
                            signers = new[]
                            {
                                new
                                {
                                    // The sending user is also the only signer, as recipient 1.
                                    email = userEmail,
                                    name = userName,
                                    recipientId = 1
                                }
                            }
                        }
                    }));
                progress(90);
                
                // envelopeId is read from the dynamic JSON reply. RetrieveEnvelopeUrl takes no
                // token, so this last step cannot be cancelled.
                var url = await RetrieveEnvelopeUrl(envelopeResponse.envelopeId.ToString(), accessToken);
                progress(100);
                return url;
            }
            else
            {
                _logger.Log(Logger.Levels.TRACE, $"SendToSign - {documentName} ({content.Length}) - non-chunked upload");
                // Only the extension "ps" gives application/postscript. Every other extension,
                // including none or an upper-case "PS", gives the XPS type, since the comparison
                // is case-sensitive.
                string ext = GetExtension(documentName);
                string contentType = ext == "ps" ? "application/postscript" : "application/vnd.ms-xpsdocument";

                // One multipart body: the JSON envelope definition as the first part and the raw
                // file as the second, whose disposition names the file and sets documentid 1.
                var envelopeResponse = await CreateDocuSignRequest(HttpMethod.Post, "envelopes", accessToken, cancellationToken,
                    content: CreateMultipartFormDataContent
                    (
                        new DocuSignHttpContent(
                            new
                            {
                                status = "sent",
                                emailSubject = envelopeName,
                                documents = new[]
                                {
                                    new
                                    {
                                        name = documentName,
                                        documentId = 1,
                                        documentBase64 = ocrSettings == null ? null : new object[] { new { ocrPages = ocrSettings.OcrPages, ocrLanguages = ocrSettings.OcrLanguages, skipPagesHavingExistingExtractableText = ocrSettings.SkipPagesHavingExistingExtractableText,setPageOrientation = ocrSettings.SetPageOrientation,showFrames = ocrSettings.ShowFrames,showText = ocrSettings.ShowText } },
                                    }
                                },
                                customFields = new
                                {
                                    listCustomFields = new[]
                                    {
                                        new
                                        {
                                            name = "AppName",
                                            value = "DocuSignIt",
                                            required = "False",
                                            show = "False"
                                        }
                                    }
                                },
                                recipients = new
                                {
                                    signers = new[]
                                    {
                                        new
                                        {
                                            email = userEmail,
                                            name = userName,
                                            recipientId = 1
                                        }
                                    }
                                }
                            }),
                        new DocuSignHttpContent(content, contentType, "file; filename=\"" + documentName + "\"; documentid="+1)
                    ),
                    onProgress: (sent, total) =>
                    {
                        // Bytes sent map to 0–75; for example, 500 of 2000 bytes reports 75 × 500
                        // / 2000 = 18.75.
                        progress((75f * sent) / total);
                    });
                progress(90);

                var url = await RetrieveEnvelopeUrl(envelopeResponse.envelopeId.ToString(), accessToken);
                progress(100);
                return url;
            }
        }

        /// <summary>
        /// Same pattern as the SendToSign wrapper, but success delivers the new envelope id instead
        /// of a URL.
        /// </summary>
        public static void SendToNewEnvelope(string documentName, byte[] content, uint contentSize, string checksum, string accessToken, 
            SentToNewSuccessDelegate onSuccess, ErrorDelegate onError, ProgressDelegate onProgress, StringBuilder cancellationTokenId,
            uint cancellationTokenIdCapacity, OcrSettings ocrSettings = null)
        {
            var id = GenerateCancellationToken();
            var cts = id.Item2;
            Task.Run(async () =>
            {
                try
                {
                    // The id returned is the draft envelope's id; no view URL is fetched on this
                    // path.
                    var envelopeId = await SendToNewEnvelope(documentName, content, accessToken, (progress) => onProgress(progress), cts.Token, ocrSettings: ocrSettings);
                    onSuccess?.Invoke(envelopeId);
                }
                catch (TaskCanceledException) when (cts.IsCancellationRequested)
                {
                }
                catch (TimeoutException e)
                {
                    onError?.Invoke("timeout", e.Message);
                    throw;
                }
                catch (ApiException e)
                {
                    onError?.Invoke(e.Code, e.Message);
                }
                catch (Exception e)
                {
                    onError?.Invoke("exception", e.Message);
                }
            });

            AddCancellationToken(id.Item1, id.Item2);
            cancellationTokenId.Append(id.Item1);
        }

        /// <summary>
        /// Creates a draft envelope with status "created", no recipients and the account's default
        /// notification settings, and returns its id. Progress reaches 75 after the upload and then
        /// jumps to 100.
        /// </summary>
        public static async Task<string> SendToNewEnvelope(string documentName, byte[] content, string accessToken, Action<double> progress,
            CancellationToken cancellationToken, OcrSettings ocrSettings = null)
        {
            if (content.Length >= _chunkThreshold)
            {
                _logger.Log(Logger.Levels.TRACE, $"SendToNewEnvelope - {documentName} ({content.Length}) - chunked upload");
                // The progress action is passed straight in, with 3 retries stated outright, which
                // matches the default.
                var chunkedUploadUri = await UploadChunkedData(documentName, content, accessToken, _chunkSize, cancellationToken, progress, 3);
                progress(75);
                dynamic response = await CreateDocuSignRequest(HttpMethod.Post, "envelopes", accessToken, cancellationToken, 
                    content: new DocuSignHttpContent(
                        new
                        {
                            status = "created",
                            documents = new[]
                            {
                                new
                                {
                                    name = documentName,
                                    documentId = 1,
                                    documentBase64 = ocrSettings == null ? null : new object[] { new { ocrPages = ocrSettings.OcrPages, ocrLanguages = ocrSettings.OcrLanguages, skipPagesHavingExistingExtractableText = ocrSettings.SkipPagesHavingExistingExtractableText, setPageOrientation = ocrSettings.SetPageOrientation
                                        , showFrames = ocrSettings.ShowFrames, showText = ocrSettings.ShowText } },
                                    remoteUrl = chunkedUploadUri
                                }
                            },
                            notification = new { useAccountDefaults = true },
                        }));
                progress(100);
                // The id comes from the dynamic reply; ToString turns the JSON value into plain
                // text.
                return response.envelopeId.ToString();
            }
            else
            {
                _logger.Log(Logger.Levels.TRACE, $"SendToNewEnvelope - {documentName} ({content.Length}) - non-chunked upload");
                string ext = GetExtension(documentName);
                // The content type is picked by the same case-sensitive "ps" rule as in
                // SendToSign.
                string contentType = ext == "ps" ? "application/postscript" : "application/vnd.ms-xpsdocument";

                dynamic response = await CreateDocuSignRequest(
                        HttpMethod.Post,
                        "envelopes",
                        accessToken,
                        cancellationToken,
                        content: CreateMultipartFormDataContent(
                            new DocuSignHttpContent(
                                new
                                {
                                    status = "created",
                                    documents = new[]
                                    {
                                        new
                                        {
                                            name = documentName,
                                            documentId = 1,
                                            documentBase64 = ocrSettings == null ? null : new object[] { new { ocrPages = ocrSettings.OcrPages, ocrLanguages = ocrSettings.OcrLanguages, skipPagesHavingExistingExtractableText = ocrSettings.SkipPagesHavingExistingExtractableText, setPageOrientation = ocrSettings.SetPageOrientation, showFrames = ocrSettings.ShowFrames, showText = ocrSettings.ShowText } },
                                        }
                                    },
                                    notification = new { useAccountDefaults = true },
                                }),
                            new DocuSignHttpContent(content, contentType, "file; filename=\"" + documentName + "\"; documentid="+1)),
                        onProgress: (sent, total) =>
                        {
                            // Upload bytes map to 0–75 the same way as in SendToSign, and 100
                            // follows once the reply arrives.
                            progress((75f * sent) / total);
                        });
                progress(100);
                return response.envelopeId.ToString();
            }
        }

        /// <summary>
        /// Success delivers no value; any failure in the upload or the PUT arrives through onError.
        /// </summary>
        public static void SendToExistingEnvelope(string envelopeId, string documentName, int documentId, byte[] content, uint contentSize, string checksum, string accessToken, 
            SentToExistingSuccessDelegate onSuccess, ErrorDelegate onError, ProgressDelegate onProgress, StringBuilder cancellationTokenId,
            uint cancellationTokenIdCapacity, OcrSettings ocrSettings = null)
        {
            var id = GenerateCancellationToken();
            var cts = id.Item2;
            Task.Run(async () =>
            {
                try
                {
                    await SendToExistingEnvelope(envelopeId, documentName, documentId, content, accessToken, (progress) => onProgress(progress), cts.Token, ocrSettings: ocrSettings);
                    onSuccess?.Invoke();
                }
                catch (TaskCanceledException) when (cts.IsCancellationRequested)
                {
                }
                catch (TimeoutException e)
                {
                    onError?.Invoke("timeout", e.Message);
                    throw;
                }
                catch (ApiException e)
                {
                    onError?.Invoke(e.Code, e.Message);
                }
                catch (Exception e)
                {
                    onError?.Invoke("exception", e.Message);
                }
            });

            AddCancellationToken(id.Item1, id.Item2);
            cancellationTokenId.Append(id.Item1);
        }

        /// <summary>
        /// Adds or replaces the document with the caller's documentId in an existing envelope,
        /// using a PUT on envelopes/{id}/documents. Chunked progress goes 0–75, then 85, then 100;
        /// non-chunked progress goes 0–75, then 100.
        /// </summary>
        public static async Task SendToExistingEnvelope(string envelopeId, string documentName, int documentId, byte[] content, string accessToken,
            Action<double> progress, CancellationToken cancellationToken, OcrSettings ocrSettings = null)
        {
            if (content.Length >= _chunkThreshold)
            {
                _logger.Log(Logger.Levels.TRACE, $"SendToExistingEnvelope - {documentName} ({content.Length}) - chunked upload");
                var chunkedUploadUri = await UploadChunkedData(documentName, content, accessToken, _chunkSize, cancellationToken, (p) => {progress(p); });
                progress(85);
                // The body names the caller's documentId, so an id already in the envelope refers
                // to that document rather than adding a new one.
                await CreateDocuSignRequest(HttpMethod.Put, $"envelopes/{envelopeId}/documents", accessToken, cancellationToken,
                    content: new DocuSignHttpContent(
                        new
                        {
                            status = "created",
                            documents = new[]
                            {
                                new
                                {
                                    name = documentName,
                                    documentId = documentId,
                                    remoteUrl = chunkedUploadUri,
                                    documentBase64 = ocrSettings == null ? null : new object[] { new {  ocrPages = ocrSettings.OcrPages, ocrLanguages = ocrSettings.OcrLanguages, skipPagesHavingExistingExtractableText = ocrSettings.SkipPagesHavingExistingExtractableText, setPageOrientation = ocrSettings.SetPageOrientation, showFrames = ocrSettings.ShowFrames, showText = ocrSettings.ShowText } }
                                }
                            },
                            notification = new { useAccountDefaults = true },
                        }));
                progress(100);
            }
            else
            {
                _logger.Log(Logger.Levels.TRACE, $"SendToExistingEnvelope - {documentName} ({content.Length}) - non-chunked upload");
                string ext = GetExtension(documentName);
                string contentType = ext == "ps" ? "application/postscript" : "application/vnd.ms-xpsdocument";
                // In this path the file part's documentid is the caller's documentId, matching the
                // JSON part.
                await CreateDocuSignRequest(
                    HttpMethod.Put,
                    $"envelopes/{envelopeId}/documents",
                    accessToken,
                    cancellationToken,
                    content: CreateMultipartFormDataContent(
                            new DocuSignHttpContent(
                                new
                                {
                                    status = "created",
                                    documents = new[]
                                    {
                                        new
                                        {
                                            name = documentName,
                                            documentId = documentId,
                                            documentBase64 = ocrSettings == null ? null : new object[] { new {ocrPages = ocrSettings.OcrPages, ocrLanguages = ocrSettings.OcrLanguages, skipPagesHavingExistingExtractableText = ocrSettings.SkipPagesHavingExistingExtractableText, setPageOrientation = ocrSettings.SetPageOrientation, showFrames = ocrSettings.ShowFrames, showText = ocrSettings.ShowText } },
                                        }
                                    },
                                    notification = new { useAccountDefaults = true },
                                }),
                            new DocuSignHttpContent(content, contentType, "file; filename=\"" + documentName + "\"; documentid=" + documentId.ToString())),
                        onProgress: (sent, total) =>
                        {
                            progress((75f * sent) / total);
                        });
                progress(100);
            }

        }

        /// <summary>
        /// Success delivers the new template's id, read from the reply by the async overload.
        /// </summary>
        public static void SendToNewTemplate(string templateName, string documentName, byte[] content, uint contentSize, string checksum, string accessToken, 
            SentToTemplateSuccessDelegate onSuccess, ErrorDelegate onError, ProgressDelegate onProgress, StringBuilder cancellationTokenId,
            uint cancellationTokenIdCapacity, OcrSettings ocrSettings = null)
        {
            var id = GenerateCancellationToken();
            var cts = id.Item2;
            Task.Run(async () =>
            {
                try
                {
                    var templateId = await SendToNewTemplate(templateName, documentName, content, accessToken, (progress) => onProgress(progress), cts.Token, ocrSettings: ocrSettings);
                    onSuccess?.Invoke(templateId);
                }
                catch (TaskCanceledException) when (cts.IsCancellationRequested)
                {
                }
                catch (TimeoutException e)
                {
                    onError?.Invoke("timeout", e.Message);
                    throw;
                }
                catch (ApiException e)
                {
                    onError?.Invoke(e.Code, e.Message);
                }
                catch (Exception e)
                {
                    onError?.Invoke("exception", e.Message);
                }
            });

            AddCancellationToken(id.Item1, id.Item2);
            cancellationTokenId.Append(id.Item1);
        }

        /// <summary>
        /// Posts to templates with the template name in envelopeTemplateDefinition. Progress
        /// reaches 85 after a chunked upload or 75 from the byte count, and 100 when the reply
        /// arrives.
        /// </summary>
        public static async Task<string> SendToNewTemplate(string templateName, string documentName, byte[] content, string accessToken, Action<double> progress,
            CancellationToken cancellationToken, OcrSettings ocrSettings = null)
        {
            if (content.Length >= _chunkThreshold)
            {
                _logger.Log(Logger.Levels.TRACE, $"SendToNewTemplate - {documentName} ({content.Length}) - chunked upload");
                var chunkedUploadUri = await UploadChunkedData(documentName, content, accessToken, _chunkSize, cancellationToken, (p) => { progress(p); });
                progress(85);
                var response = await CreateDocuSignRequest(
                    HttpMethod.Post,
                    "templates",
                    accessToken,
                    cancellationToken,
                    content: new DocuSignHttpContent(
                        new
                        {
                            documents = new[]
                            {
                                new
                                {
                                    name = documentName,
                                    documentId = 1,
                                    documentBase64 = ocrSettings == null ? null : new object[] { new {ocrPages = ocrSettings.OcrPages,ocrLanguages = ocrSettings.OcrLanguages,skipPagesHavingExistingExtractableText = ocrSettings.SkipPagesHavingExistingExtractableText,setPageOrientation = ocrSettings.SetPageOrientation,showFrames = ocrSettings.ShowFrames,showText = ocrSettings.ShowText } },
                                    remoteUrl = chunkedUploadUri
                                }
                            },
                            envelopeTemplateDefinition = new { name = templateName }
                        }));
                progress(100);
                // The id is first looked for in a templates array. If that lookup throws, for
                // example because the reply has no such array, the top-level templateId is used.
                try
                {
                    return response.templates[0].templateId.ToString();
                }
                catch
                {
                    return response.templateId.ToString();
                }
            }
            else
            {
                _logger.Log(Logger.Levels.TRACE, $"SendToNewTemplate - {documentName} ({content.Length}) - non-chunked upload");
                string ext = GetExtension(documentName);
                string contentType = ext == "ps" ? "application/postscript" : "application/vnd.ms-xpsdocument";
                var response = await CreateDocuSignRequest(
                        HttpMethod.Post,
                        "templates",
                        accessToken,
                        cancellationToken,
                        content: CreateMultipartFormDataContent(
                            new DocuSignHttpContent(
                                new
                                {
                                    documents = new[]
                                    {
                                        new
                                        {
                                            name = documentName,
                                            documentId = 1,
                                            documentBase64 = ocrSettings == null ? null : new object[] { new {ocrPages = ocrSettings.OcrPages,ocrLanguages = ocrSettings.OcrLanguages,skipPagesHavingExistingExtractableText = ocrSettings.SkipPagesHavingExistingExtractableText,setPageOrientation = ocrSettings.SetPageOrientation,showFrames = ocrSettings.ShowFrames,showText = ocrSettings.ShowText } },
                                        }
                                    },
                                    envelopeTemplateDefinition = new { name = templateName }
                                }),
                            new DocuSignHttpContent(content, contentType, "file; filename=\"" + documentName + "\"; documentid="+1)),
                        onProgress: (sent, total) =>
                        {
                            progress((75f * sent) / total);
                        });
                progress(100);
                // The same two-step id lookup as in the chunked path, since the reply can take
                // either shape.
                try
                {
                    return response.templates[0].templateId.ToString();
                }
                catch
                {
                    return response.templateId.ToString();
                }
            }
        }

        /// <summary>
        /// Only templateId, documentId, documentName, content and the OCR settings go to the async
        /// overload; success delivers no value.
        /// </summary>
        public static void ModifyTemplate(string templateId, int documentId, string documentName, byte[] content, uint contentSize, string checksum, string base64, bool useBase64, string accessToken, 
            ModifyTemplateSuccessDelegate onSuccess, ErrorDelegate onError, ProgressDelegate onProgress, StringBuilder cancellationTokenId,
            uint cancellationTokenIdCapacity, OcrSettings ocrSettings = null)
        {
            var id = GenerateCancellationToken();
            var cts = id.Item2;
            Task.Run(async () =>
            {
                try
                {
                    await ModifyTemplate(templateId, documentId, documentName, content, accessToken, (progress) => onProgress(progress), cts.Token, ocrSettings: ocrSettings);
                    onSuccess?.Invoke();
                }
                catch (TaskCanceledException) when (cts.IsCancellationRequested)
                {
                }
                catch (TimeoutException e)
                {
                    onError?.Invoke("timeout", e.Message);
                    throw;
                }
                catch (ApiException e)
                {
                    onError?.Invoke(e.Code, e.Message);
                }
                catch (Exception e)
                {
                    onError?.Invoke("exception", e.Message);
                }
            });

            AddCancellationToken(id.Item1, id.Item2);
            cancellationTokenId.Append(id.Item1);
        }

        /// <summary>
        /// Replaces document documentId of a template with a PUT to
        /// templates/{templateId}/documents/{documentId}, with is_envelope_definition=true in the
        /// query. Progress runs 0–75, then 100.
        /// </summary>
        public static async Task ModifyTemplate(string templateId, int documentId, string documentName, byte[] content, string accessToken, Action<double> progress,
            CancellationToken cancellationToken, OcrSettings ocrSettings = null)
        {
            // The extension is taken before the branch because both bodies send it as
            // fileExtension, without its dot; for example "scan.xps" gives "xps".
            string ext = GetExtension(documentName);
            if (content.Length >= _chunkThreshold)
            {
                _logger.Log(Logger.Levels.TRACE, $"ModifyTemplate - {documentName} ({content.Length}) - chunked upload");
                // The progress action goes to UploadChunkedData directly, so the chunk phase
                // reports 0–75 itself.
                var chunkedUploadUri = await UploadChunkedData(documentName, content, accessToken, _chunkSize, cancellationToken, progress, 3);
                progress(75);
                await CreateDocuSignRequest(
                    HttpMethod.Put,
                    $"templates/{templateId}/documents/{documentId}",
                    accessToken,
                    cancellationToken,
                    new Dictionary<string, string>()
                    {
                        {"is_envelope_definition", "true" }
                    },
                    content: new DocuSignHttpContent(
                        new
                        {
                            documents = new[]
                            {
                                new
                                {
                                    name = documentName,
                                    documentId = documentId,
                                    documentBase64 = ocrSettings == null ? null : new object[] { new {ocrPages = ocrSettings.OcrPages,ocrLanguages = ocrSettings.OcrLanguages,skipPagesHavingExistingExtractableText = ocrSettings.SkipPagesHavingExistingExtractableText,setPageOrientation = ocrSettings.SetPageOrientation,showFrames = ocrSettings.ShowFrames,showText = ocrSettings.ShowText } },
                                    remoteUrl = chunkedUploadUri,
                                    fileExtension = ext
                                }
                            }
                        }));
                progress(100);
            }
            else
            {
                _logger.Log(Logger.Levels.TRACE, $"ModifyTemplate - {documentName} ({content.Length}) - non-chunked upload");
                string contentType = ext == "ps" ? "application/postscript" : "application/vnd.ms-xpsdocument";
                // The same query flag as in the chunked path, built apart so the request call
                // below stays short.
                IDictionary<string, string> queryParameters = new Dictionary<string, string>()
                    {
                        {"is_envelope_definition", "true" }
                    };
                // The multipart body is built before the call. Its JSON part has no remoteUrl,
                // because the bytes travel as the second part.
                var requestContent = CreateMultipartFormDataContent(
                            new DocuSignHttpContent(
                                new
                                {
                                    documents = new[]
                                    {
                                        new
                                        {
                                            name = documentName,
                                            documentId = documentId,
                                            documentBase64 = ocrSettings == null ? null : new object[] { new {ocrPages = ocrSettings.OcrPages,ocrLanguages = ocrSettings.OcrLanguages,skipPagesHavingExistingExtractableText = ocrSettings.SkipPagesHavingExistingExtractableText,setPageOrientation = ocrSettings.SetPageOrientation,showFrames = ocrSettings.ShowFrames,showText = ocrSettings.ShowText } },
                                            fileExtension = ext
                                        }
                                    },
                                }),
                            new DocuSignHttpContent(content, contentType, "file; filename=\"" + documentName + "\"; documentid=" + documentId.ToString())
                        );
                await CreateDocuSignRequest(
                    HttpMethod.Put,
                    $"templates/{templateId}/documents/{documentId}",
                    accessToken,
                    cancellationToken,
                    queryParameters,
                    content: requestContent,
                        onProgress: (sent, total) =>
                        {
                            progress((75f * sent) / total);
                        });
                progress(100);
            }
        }

        /// <summary>
        /// Success delivers the matching templates together with their count.
        /// </summary>
        public static void SearchForTemplate(string searchText, string userFilter, string orderBy, int count, string accessToken, 
            SearchSuccessDelegate onSuccess, ErrorDelegate onError, StringBuilder cancellationTokenId, uint cancellationTokenIdCapacity)
        {
            var id = GenerateCancellationToken();
            var cts = id.Item2;
            Task.Run(async () =>
            {
                try
                {
                    var templates = await SearchForTemplate(searchText, userFilter, orderBy, count, accessToken, cts.Token);
                    onSuccess?.Invoke(templates, templates.Length);
                }
                catch (TaskCanceledException) when (cts.IsCancellationRequested)
                {
                }
                catch (TimeoutException e)
                {
                    onError?.Invoke("timeout", e.Message);
                    throw;
                }
                catch (ApiException e)
                {
                    onError?.Invoke(e.Code, e.Message);
                }
                catch (Exception e)
                {
                    onError?.Invoke("exception", e.Message);
                }
            });
            AddCancellationToken(id.Item1, id.Item2);
            cancellationTokenId.Append(id.Item1);
        }

        /// <summary>
        /// Only filters that were given go into the query: null strings and a negative count are
        /// left out, while a count of 0 is sent as "0". For example, searchText "nda" with count -1
        /// gives just search_text=nda.
        /// </summary>
        public static async Task<Template[]> SearchForTemplate(string searchText, string userFilter, string orderBy, int count, string accessToken, CancellationToken cancellationToken)
        {
            Dictionary<string, string> queryParameters = new Dictionary<string, string>();
            if (searchText != null)
                queryParameters["search_text"] = searchText;
            if (userFilter != null)
                queryParameters["user_filter"] = userFilter;
            if (count >= 0)
                queryParameters["count"] = count.ToString();
            if (orderBy != null)
                queryParameters["order_by"] = orderBy;

            dynamic response = await CreateDocuSignRequest(HttpMethod.Get, "templates", accessToken, cancellationToken, queryParameters);
            var templates = new List<Template>();
            // A reply without envelopeTemplates yields an empty array, never null, so onSuccess
            // always gets a usable array.
            if (response.envelopeTemplates == null)
            {
                return new Template[] { };
            }
            foreach (var t in response.envelopeTemplates)
            {
                // Each value is a JSON token that the dynamic binder converts to the property's
                // type when it is assigned; a value that cannot be converted throws and ends the
                // search.
                templates.Add(new Template
                {
                    Id = t.templateId,
                    Name = t.name,
                    Description = t.description,
                    LastModifiedDate = t.lastModified
                });
            }
            return templates.ToArray();
        }

        /// <summary>
        /// Unlike the upload wrappers, no cancellation id is made, so nothing can stop this call
        /// except the client timeout.
        /// </summary>
        public static void GetTemplateDocuments(string templateId, string accessToken, GetTemplateDocumentsSuccessDelegate onSuccess, ErrorDelegate onError)
        {
            Task.Run(async () =>
            {
                try
                {
                    var docs = await GetTemplateDocuments(templateId, accessToken);
                    onSuccess?.Invoke(docs, docs.Length);
                }
                catch (TaskCanceledException e)
                {
                    // Nothing cancels this call, so this is the client's timeout.
                    onError?.Invoke("timeout", e.Message);
                }
                catch (ApiException e)
                {
                    onError?.Invoke(e.Code, e.Message);
                }
                catch (Exception e)
                {
                    onError?.Invoke("exception", e.Message);
                }
            });
        }

        public static async Task<Document[]> GetTemplateDocuments(string templateId, string accessToken)
        {
            // A GET on templates/{id}/documents; the id is put into the path without encoding.
            dynamic docs = await CreateDocuSignRequest(HttpMethod.Get, "templates/" + templateId + "/documents", accessToken, CancellationToken.None);
            var documents = new List<Document>();
            // If the reply has no templateDocuments, the loop over a null value throws and is
            // reported as "exception".
            foreach (var d in docs.templateDocuments)
            {
                var doc = new Document
                {
                    Id = d.documentId,
                    Name = d.name
                };
                // pages may come back as an array or as a plain value: with an array its count is
                // used, and if .Count throws the value itself is assigned.
                try
                {
                    doc.NumPages = d.pages.Count;
                }
                catch
                {
                    doc.NumPages = d.pages;
                }
                documents.Add(doc);
            }
            return documents.ToArray();
        }

        /// <summary>
        /// Cancel signals the running task. The entry is kept with a null value rather than
        /// removed, and unknown or already cancelled ids are ignored.
        /// </summary>
        public static void CancelRequest(string cancellationTokenId)
        {
            lock (_cancellationTokenLocker)
            {
                // An id not yet registered, such as one asked for before AddCancellationToken ran,
                // finds no entry and nothing happens.
                if (_cancellationTokens.ContainsKey(cancellationTokenId))
                {
                    _cancellationTokens[cancellationTokenId]?.Cancel();
                    _cancellationTokens[cancellationTokenId] = null;
                }
            }
        }

        /// <summary>
        /// There is no special timeout case here: a client timeout arrives as a
        /// TaskCanceledException and is reported as "exception".
        /// </summary>
        public static void RetrieveEnvelopeUrl(string envelopeId, string accessToken, RetrieveEnvelopeUrlSuccessDelegate onSuccess, ErrorDelegate onError)
        {
            Task.Run(async () =>
            {
                try
                {
                    var url = await RetrieveEnvelopeUrl(envelopeId, accessToken);
                    onSuccess?.Invoke(url);
                }
                catch (ApiException e)
                {
                    onError?.Invoke(e.Code, e.Message);
                }
                catch (Exception e)
                {
                    onError?.Invoke("exception", e.Message);
                }
            });
        }

        /// <summary>
        /// Asks views/console for the envelope's console URL and appends the parameter manualidr=1
        /// with an ampersand, which relies on the returned URL already having a query.
        /// </summary>
        public static async Task<string> RetrieveEnvelopeUrl(string envelopeId, string accessToken)
        {
            dynamic result = await CreateDocuSignRequest(HttpMethod.Post, "views/console", accessToken, CancellationToken.None, content: new DocuSignHttpContent(new { envelopeId }));
            return String.Format("{0}&manualidr=1", result.url);
        }

        public static void RetrieveTemplateUrl(string templateId, string accessToken, RetrieveEnvelopeUrlSuccessDelegate onSuccess, ErrorDelegate onError)
        {
            Task.Run(async () =>
            {
                try
                {
                    var url = await RetrieveTemplateUrl(templateId, accessToken);
                    onSuccess?.Invoke(url);
                }
                catch (ApiException e)
                {
                    onError?.Invoke(e.Code, e.Message);
                }
                catch (Exception e)
                {
                    onError?.Invoke("exception", e.Message);
                }
            });
        }

        /// <summary>
        /// Posts an empty JSON object to the template's views/edit endpoint. Replace changes every
        /// "send=1" in the URL, so the result cannot hold "send=1" anywhere.
        /// </summary>
        public static async Task<string> RetrieveTemplateUrl(string templateId, string accessToken)
        {
            dynamic result = await CreateDocuSignRequest(HttpMethod.Post, "templates/" + templateId + "/views/edit", accessToken, CancellationToken.None, content: new DocuSignHttpContent(new { }));
            // make sure the view opens in edit mode instead of send mode
            return ((string)result.url).Replace("send=1", "send=0");
        }

        /// <summary>
        /// Builds a multipart/form-data body and keeps the parts in the order they were given, so
        /// the JSON definition stays ahead of the file.
        /// </summary>
        private static MultipartContent CreateMultipartFormDataContent(params HttpContent[] parts)
        {
            // MultipartFormDataContent puts form-data in place of a disposition it cannot parse,
            // such as a file name holding a double quote; here a part keeps the one it was given.
            var multiPart = new MultipartContent("form-data");

            foreach (var part in parts)
            {
                // Parts that already carry a disposition, such as the file part with its filename
                // and documentid, keep it; the others get plain "form-data".
                if (!part.Headers.Contains("Content-Disposition"))
                {
                    part.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data");
                }
                multiPart.Add(part);
            }

            return multiPart;
        }

        /// <summary>
        /// Splits data into chunkSize pieces and returns the chunkedUploadUri that later envelope
        /// or template bodies use as remoteUrl. For example, 10,000 bytes with chunks of 4,000
        /// gives 3 chunks: bytes 0–3999 in the POST, 4000–7999 as sequence 1 and 8000–9999 (2,000
        /// bytes) as sequence 2.
        /// </summary>
        public static async Task<string> UploadChunkedData(string fileName, byte[] data, string accessToken, int chunkSize, CancellationToken cancellationToken, Action<double> progress, int numRetries = 3)
        {
            // docusign chunked upload
            // 1. POST chunked_uploads to get chunkedUploadId and chunkedUploadUri
            // 2. PUT chunked_uploads/{id}/{sequence} to send chunks
            // 3. PUT chunked_uploads/{id} to commit upload
            string ext = GetExtension(fileName);
            // The same case-sensitive "ps" rule chooses the content type for each chunk.
            string contentType = ext == "ps" ? "application/postscript" : "application/vnd.ms-xpsdocument";
            // A document smaller than one chunk becomes one chunk of its own size; for example,
            // 3,000 bytes with a chunk size of 4,000 gives chunkSize 3,000 and one chunk.
            chunkSize = Math.Min(chunkSize, data.Length);
            // The division is in float and rounded up, so a partial last chunk still counts;
            // 10,000 / 4,000 = 2.5 becomes 3.
            int numChunks = (int)Math.Ceiling((float)data.Length / (float)chunkSize);

            // Holds a 0–1 fraction per chunk, so the overall figure is the mean across chunks,
            // whatever size each one has.
            double[] progressList = new double[numChunks];
            for (int i = 0; i < numChunks; i++)
            {
                progressList[i] = 0;
            }
            
            // Stores a chunk's fraction and reports the mean times 75. With 3 chunks at 1, 0.5 and
            // 0.5 the mean is 0.667, which reports 50.
            Action<int, double> reportProgress = (index, percent) =>
            {
                progressList[index] = percent;
                progress?.Invoke(progressList.Average()*75);
            };

            // Chunk 0 travels in the POST that opens the upload. That POST is not retried and does
            // not wait on the semaphore, and later chunks need the id it returns.
            dynamic response = await API.CreateDocuSignRequest(HttpMethod.Post, "chunked_uploads", accessToken, cancellationToken,
                content: API.CreateMultipartFormDataContent(
                    new DocuSignHttpContent(new { }),
                    new DocuSignHttpContent(data, 0, chunkSize, contentType, "file")), onProgress: (sent, total) => { reportProgress(0, ((float)sent) / ((float)total)); });
            // The id addresses the later PUTs; the URI is only handed back to the caller.
            var chunkedUploadId = response.chunkedUploadId.ToString();
            var chunkedUploadUri = response.chunkedUploadUri.ToString();

            if (numChunks > 1)
            {
                List<Task> tasks = new List<Task>();
                // Sequences start at 1 because chunk 0 was already sent with the POST.
                for (int i = 1; i < numChunks; i++)
                {
                    // A fresh copy per pass, so each task keeps its own sequence number instead of
                    // the shared loop variable.
                    int copy_i = i;
                    // Passing the token to Task.Run means a token already cancelled stops tasks
                    // that have not started yet.
                    tasks.Add(Task.Run(async () =>
                        {
                            _logger.Log(Logger.Levels.TRACE, $"Chunked upload (TID:{Thread.CurrentThread.ManagedThreadId}) - starting for part {copy_i}");
                            // The wait takes no token, so a cancelled upload still queues for a
                            // slot before its request sees the cancellation.
                            await _semaphore.WaitAsync();
                            try
                            {
                                // Each chunk gets up to numRetries attempts, and only
                                // non-cancellation exceptions are retried. When every attempt
                                // fails, the last error fails the task, and the upload with it.
                                for (int attempt = 1; attempt <= numRetries; attempt++)
                                {
                                    try
                                    {
                                        // Sequence copy_i starts at byte chunkSize × copy_i, and
                                        // its length is the lesser of chunkSize and the bytes
                                        // left.
                                        await API.CreateDocuSignRequest(HttpMethod.Put, $"chunked_uploads/{chunkedUploadId}/{copy_i}", accessToken, cancellationToken,
                                            content: API.CreateMultipartFormDataContent(
                                                new DocuSignHttpContent(new { }),
                                                new DocuSignHttpContent(data, chunkSize * copy_i, Math.Min(chunkSize, data.Length - (chunkSize * copy_i)), contentType, "file")),
                                                onProgress: (sent, total) =>
                                                {
                                                    reportProgress(copy_i, ((float)sent) / ((float)total));
                                                });

                                        // A success ends the retry loop at once, so each chunk is
                                        // sent only until one attempt succeeds.
                                        _logger.Log(Logger.Levels.TRACE, $"Chunked upload (TID:{Thread.CurrentThread.ManagedThreadId}) - ending for part {copy_i}");
                                        break;
                                    }
                                    catch (TaskCanceledException)
                                    {
                                        _logger.Log(Logger.Levels.TRACE, $"Chunked upload (TID:{Thread.CurrentThread.ManagedThreadId}) - cancelled.");
                                        throw;
                                    }
                                    catch (Exception err)
                                    {
                                        _logger.Log(Logger.Levels.ERROR, $"Chunked upload (TID:{Thread.CurrentThread.ManagedThreadId}) - exception " + err.Message);
                                        _logger.Log(Logger.Levels.ERROR, err);
                                        // The next attempt starts right away, with no delay; only
                                        // the last failure is rethrown.
                                        if (attempt == numRetries)
                                            throw;
                                    }
                                }
                            }
                            finally
                            {
                                // Released in finally, so a failed or cancelled chunk still frees
                                // its slot for the others.
                                _semaphore.Release();
                            }
                        }, cancellationToken));
                }
                // Waits for all chunk tasks or for _timeout ms, whichever comes first; WhenAny
                // does not throw when the tasks fault.
                await Task.WhenAny(Task.WhenAll(tasks), Task.Delay(_timeout));
                // A task still running at that point means the wait timed out. The running tasks
                // are not cancelled, but the caller gets a TimeoutException.
                if (tasks.Where(t => !t.IsCompleted).Count() > 0)
                {
                    _logger.Log(Logger.Levels.ERROR, "Chunked upload timed out error");
                    throw new TimeoutException("Chunked upload timeout error.");
                }
                // A chunk that failed every attempt fails the upload here, before the commit.
                await Task.WhenAll(tasks);
            }
            // The commit PUT has no body. It only runs after every chunk task has succeeded, or
            // when there was a single chunk.
            await API.CreateDocuSignRequest(HttpMethod.Put, $"chunked_uploads/{chunkedUploadId}", accessToken, cancellationToken);
            // The returned URI is used as remoteUrl by the method that builds the envelope or
            // template.
            return chunkedUploadUri;
        }

        /// <summary>
        /// Deletes a chunked upload by its id with a DELETE, with no token, so the call cannot be
        /// cancelled.
        /// </summary>
        public static async Task DeleteChunkedData(string chunkedUploadId, string accessToken)
        {
            await API.CreateDocuSignRequest(HttpMethod.Delete, "/chunked_uploads/" + chunkedUploadId + "/", accessToken, CancellationToken.None);
        }

        /// <summary>
        /// The one HTTP path for the whole class. It builds the URL, adds auth and version headers,
        /// logs the request and the reply, and returns the parsed JSON object as dynamic. It throws
        /// ApiException when the status is not a success.
        /// </summary>
        private static async Task<dynamic> CreateDocuSignRequest(HttpMethod method, string endpoint, string accessToken, CancellationToken cancellationToken, IDictionary<string, string> queryParameters = null, HttpContent content = null, Action<long, long> onProgress = null)
        {
            // For example, the endpoint "templates" with version v2.1 gives _baseUri +
            // "/restapi/v2.1/accounts/" + _accountId + "/templates".
            UriBuilder uri = new UriBuilder(_baseUri + "/restapi/" + _apiVersion + "/accounts/" + _accountId + "/" + endpoint);

            if (queryParameters != null)
            {
                // Parameters are added to any query the URI already has. ToString URL-encodes the
                // values, and a key added twice would be sent twice.
                var query = HttpUtility.ParseQueryString(uri.Query);
                foreach (var kvp in queryParameters)
                {
                    query.Add(kvp.Key, kvp.Value);
                }
                uri.Query = query.ToString();
            }
            HttpRequestMessage req = new HttpRequestMessage()
            {
                Method = method,
                RequestUri = uri.Uri
            };

            // The token is sent as is after "bearer "; no check is made on whether it is empty or
            // expired.
            req.Headers.Add("Authorization", "bearer " + accessToken);

            if (!String.IsNullOrEmpty(_versionNumber))
            {
                req.Headers.Add("X-DocuSign-Application", "DSPD " + _versionNumber);
            }

            // The GUID only pairs the request and response log entries; it is not sent to the
            // server.
            string requestId = Guid.NewGuid().ToString();

            string mesg = string.Empty;
            if (content != null)
            {
                req.Content = content;
                // The body is read as text only for the log, and anything longer than 512
                // characters is cut to its first 512 plus a row of dots.
                mesg = await req.Content.ReadAsStringAsync();
                if (mesg.Length > 512)
                {
                    mesg = mesg.Substring(0, 512) + "...............................................";
                }
            }

            StringBuilder sb = new StringBuilder();

            sb.AppendLine();
            sb.AppendLine($"Request (TID:{Thread.CurrentThread.ManagedThreadId}): {requestId}");
            sb.AppendLine($"HTTP {method.Method} {uri.Uri}");
            sb.AppendLine("==============================================================");
            sb.AppendLine(mesg);
            sb.AppendLine("==============================================================");
            sb.AppendLine();

            _logger.Log(Logger.Levels.DEBUG, sb.ToString());

            if (onProgress != null)
            {
                // The progress wrapper replaces the content only after logging, so it wraps the
                // body that was just read.
                req.Content = new HttpContentWithProgress(content, onProgress);
            }

            // The token and the client's 120-second limit both apply here. The response is
            // disposed when the block ends, after its body has been read in full.
            using (var rsp = await _client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                string rspMesg = await rsp.Content.ReadAsStringAsync();

                sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine($"Response (TID:{Thread.CurrentThread.ManagedThreadId}) {requestId}");
                sb.AppendLine($"HTTP {method.Method} {uri.Uri}");
                // Only response headers whose names start with X-DocuSign are logged.
                foreach (var header in rsp.Headers.Where(kvp => kvp.Key.StartsWith("X-DocuSign")))
                {
                    sb.AppendLine(header.Key + ": " + String.Join(",", header.Value));
                }
                sb.AppendLine("++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++");
                sb.AppendLine(rspMesg);
                sb.AppendLine("++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++");
                sb.AppendLine();

                _logger.Log(Logger.Levels.DEBUG, sb.ToString());

                // The body is parsed before the status check, so an empty or non-JSON body throws
                // from JObject.Parse rather than an ApiException.
                dynamic results = JObject.Parse(rspMesg);

                if (!rsp.IsSuccessStatusCode)
                {
                    // An error reply must hold errorCode and message; the code becomes
                    // ApiException.Code, which the wrappers pass to onError.
                    throw new ApiException(results.errorCode.ToString(), results.message.ToString());
                }

                // Returned as dynamic, so callers read fields by name, and a missing field shows
                // up only when they use it.
                return results;
            }
        }

        /// <summary>
        /// Only makes the id and its source; AddCancellationToken registers them afterwards.
        /// </summary>
        private static Tuple<string, CancellationTokenSource> GenerateCancellationToken()
        {
            var id = Guid.NewGuid().ToString();
            var cts = new CancellationTokenSource();
            return new Tuple<string, CancellationTokenSource>(id, cts);
        }

        private static void AddCancellationToken(string id, CancellationTokenSource cts)
        {
            lock (_cancellationTokenLocker)
            {
                // The indexer overwrites an existing entry, so adding an id twice keeps the latest
                // source.
                _cancellationTokens[id] = cts;
            }
        }

        private static string GetExtension(string path)
        {
            // "doc.ps" gives "ps", "doc" gives "" and "a.PS" gives "PS"; the case is kept as it
            // is.
            return Path.GetExtension(path).TrimStart('.');
        }

        public delegate void LoginSuccessDelegate(string accessToken, string accountId);
        /// <summary>
        /// errorCode is "timeout", "exception" or "Exception", or the errorCode from the server's
        /// reply.
        /// </summary>
        public delegate void ErrorDelegate(string errorCode, string errorMessage);
        public delegate void SentToSignSuccessDelegate(string url);
        public delegate void SentToNewSuccessDelegate(string envelopeId);
        public delegate void SentToExistingSuccessDelegate();
        public delegate void SentToTemplateSuccessDelegate(string templateId);
        public delegate void ModifyTemplateSuccessDelegate();
        public delegate void SearchSuccessDelegate(Template[] templates, int numTemplates);
        public delegate void GetTemplateDocumentsSuccessDelegate(Document[] documents, int numDocuments);
        /// <summary>
        /// The value is a percentage from 0 to 100, made of the upload fraction times 75 and then
        /// fixed steps such as 75, 85, 90 and 100.
        /// </summary>
        public delegate void ProgressDelegate(double progress);
        public delegate void RetrieveEnvelopeUrlSuccessDelegate(string url);
    }
}
