using System.Runtime.InteropServices;
using System.Text;

namespace DocuSign.PrintDriverApplication.PInvokeRestAPI
{
    /// <summary>
    /// Provides a static interface to the RestAPI.dll which gives access to the Docusign API
    /// </summary>
    public static class API
    {
        #region Unmanaged Methods

        /// <summary>
        /// Sets the base uri for all API calls.
        /// This method is useful if the user is logging in at a site other than
        /// the default production or demo sites.
        /// </summary>
        /// <param name="baseUri">The url that is the base for all calls to the API</param>
        [DllImport("DocuSign.RestAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetBaseUri(
            [MarshalAs(UnmanagedType.LPWStr)]
            string baseUri);

        /// <summary>
        /// Sets the account id that will be used for all API calls.
        /// This method works if account id is hard coded through a constant
        /// and not through the use of a configuration file.
        /// </summary>
        /// <param name="accountId">The account id to be used for all calls to the API</param>
        [DllImport("DocuSign.RestAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetAccountId(
            string accountId);

        /// <summary>
        /// Sets the indicator that tells the interface if debug logging should be
        /// used and, if so, where the log file should go.
        /// If the logLevel is 0, the logPath is ignored and no logging takes place.
        /// If logLevel is 1, only high level logging data will be recorded.
        /// If logLevel is 2, greater detail of logging will be recorded.
        /// </summary>
        /// <param name="logPath">The path for the log file</param>
        /// <param name="logLevel">The level of detail of the logging</param>
        [DllImport("DocuSign.RestAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetLogPath(
            [MarshalAs(UnmanagedType.LPWStr)]
            string logPath,
            int logLevel);

        /// <summary>
        /// Initializes the library with given login parameters.
        /// This method must be called before any other call can be made so that
        /// the API call has the proper context for the call.
        /// 
        /// Once the initialization is made then calls can be executed. If, however,
        /// at any time the session is determined to have ended or login parameters need
        /// to be changed, simply call Initialize again with the new parameters.
        /// 
        /// Note: If setting proxy info, the proxy needs to be valid. Passing an invalid proxy
        /// into the system will break all subsequent calls.
        /// </summary>
        /// <param name="baseUri">The url that is the base for all calls to the API</param>
        /// <param name="accountId">The account id to be used for all calls to the API</param>
        /// <param name="logPath">The path for the log file</param>
        /// <param name="logLevel">The level of detail of the logging</param>
        /// <param name="proxy">The address of the proxy server (if one is being sued)</param>
        /// <param name="proxyUser">The username of the proxy server (if one is being sued)</param>
        /// <param name="proxyPassword">The password of the proxy server (if one is being sued)</param>
        /// <param name="integratorKey">The integration key for the application</param>
        [DllImport("DocuSign.RestAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Initialize(
            [MarshalAs(UnmanagedType.LPWStr)]
            string baseUri,
            string accountId,
            [MarshalAs(UnmanagedType.LPWStr)]
            string logPath,
            int logLevel,
            [MarshalAs(UnmanagedType.LPWStr)]
            string proxy,
            [MarshalAs(UnmanagedType.LPWStr)]
            string proxyUser,
            [MarshalAs(UnmanagedType.LPWStr)]
            string proxyPassword,
            string integratorKey,
            [MarshalAs(UnmanagedType.LPWStr)]
            string versionNumber,
            string apiVersion,
            bool useChunkedUpload,
            int chunkSize);

        /// <summary>
        /// Logs into the system given the supplied credentials.
        /// This method must be called prior to any interaction with the backend system.
        /// </summary>
        /// <param name="baseUri">The url that is the base for all calls to the API</param>
        /// <param name="username">The username with which to log in</param>
        /// <param name="password">The password with which to log in</param>
        /// <param name="onSuccess">The callback function to execute when the login is successful</param>
        /// <param name="onError">The callback function to execute when login fails</param>
        [DllImport("DocuSign.RestAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Login(
            [MarshalAs(UnmanagedType.LPWStr)]
            string baseUri,
            string integratorKey,
            [MarshalAs(UnmanagedType.LPWStr)]
            string username,
            [MarshalAs(UnmanagedType.LPWStr)]
            string password,
        LoginSuccessDelegate onSuccess,
        ErrorDelegate onError);


        /// <summary>
        /// Attempts to return a url that can be used for signing a document.
        /// This method is called when the operator provides the OnSuccess callback
        /// to be called with the signing url will be returned
        /// </summary>
        /// <param name="userEmail">The email address of the user for whom to create the envelope</param>
        /// <param name="userName">The name of the user for whom to create the envelope</param>
        /// <param name="envelopeName">The name of the envelope (can be null)</param>
        /// <param name="documentName">The file name of the document being printed</param>
        /// <param name="content">The binary bits of the file being uploaded for the document</param>
        /// <param name="contentSize">The size of the binary bits of the file being uploaded for the document</param>
        /// <param name="onSuccess">The callback function to execute when the operation was successful</param>
        /// <param name="onError">The callback function to execute when there was a failure with the operation</param>
        [DllImport("DocuSign.RestAPI.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SendToSign(
            [MarshalAs(UnmanagedType.LPWStr)]
            string userEmail,
            [MarshalAs(UnmanagedType.LPWStr)]
            string userName,
            [MarshalAs(UnmanagedType.LPWStr)]
            string envelopeName,
            [MarshalAs(UnmanagedType.LPWStr)]
            string documentName,
            byte[] content,
            uint contentSize,
            string checksum,
            string accessToken,
            SentToSignSuccessDelegate onSuccess,
            ErrorDelegate onError,
            ProgressDelegate onProgress,
            StringBuilder cancelTokenId,
            uint cancelTokenIdCapacity);

        /// <summary>
        /// Creates a new envelope from the file being printed. Will either autoplace the signature or
        /// place an anchor tab at the end of the document depending on the autoplace setting at the
        /// time of attempting to prepare for viewing.
        /// This method is called when the operator provides the OnSuccess callback which will
        /// receive the envelope id upon successful completion of the operation.
        /// </summary>
        /// <param name="documentName">The file name of the document being printed</param>
        /// <param name="content">The binary bits of the file being uploaded for the document</param>
        /// <param name="contentSize">The size of the binary bits of the file being uploaded for the document</param>
        /// <param name="onSuccess">The callback function to execute when the operation was successful</param>
        /// <param name="onError">The callback function to execute when there was a failure with the operation</param>
        [DllImport("DocuSign.RestAPI.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SendToNewEnvelope(
            [MarshalAs(UnmanagedType.LPWStr)]
            string documentName,
            byte[] content,
            uint contentSize,
            string checksum,
            string accessToken,
            SentToNewSuccessDelegate onSuccess,
            ErrorDelegate onError,
            ProgressDelegate onProgress,
            StringBuilder cancelTokenId,
            uint cancelTokenIdCapacity);

        /// <summary>
        /// Adds a new document to an existing envelope. Will either auto append the new document to
        /// the end of all envelope documents or place an anchor after the last placed tab
        /// depending on the autoplace setting at the time of attempting to prepare for viewing.
        /// This operation requires an existing envelope. Once a document is added to the envelope,
        /// it does not change the envelope in any way. A subsequent call to get the url of the
        /// envelope or the user's signing link will be needed to actually sign the new document.
        /// This method is called when the operator provides the OnSuccess callback.
        /// </summary>
        /// <param name="envelopeId">The id of the envelope to which the document should be appended</param>
        /// <param name="documentName">The file name of the document being printed</param>
        /// <param name="content">The binary bits of the file being uploaded for the document</param>
        /// <param name="contentSize">The size of the binary bits of the file being uploaded for the document</param>
        /// <param name="onSuccess">The callback function to execute when the operation was successful</param>
        /// <param name="onError">The callback function to execute when there was a failure with the operation</param>
        [DllImport("Docusign.RestAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SendToExistingEnvelope(
            string envelopeId,
            [MarshalAs(UnmanagedType.LPWStr)]
            string documentName,
            int documentId,
            byte[] content,
            uint contentSize,
            string checksum,
            string accessToken,
            SentToExistingSuccessDelegate onSuccess,
            ErrorDelegate onError,
            ProgressDelegate onProgress,
            StringBuilder cancelTokenId,
            uint cancelTokenIdCapacity);

        /// <summary>
        /// Creates a new envelope and template in the backend system.
        /// The OnSuccess callback will be executed with the template id
        /// if the operation was successful.
        /// </summary>
        /// <param name="templateName">The name to be given to the template</param>
        /// <param name="documentName">The file name of the document being printed</param>
        /// <param name="content">The binary bits of the file being uploaded for the document</param>
        /// <param name="contentSize">The size of the binary bits of the file being uploaded for the document</param>
        /// <param name="onSuccess">The callback function to execute when the operation was successful</param>
        /// <param name="onError">The callback function to execute when there was a failure with the operation</param>
        [DllImport("DocuSign.RestAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SendToNewTemplate(
            string templateName,
            string documentName,
            byte[] content,
            uint contentSize,
            string checksum,
            string accessToken,
            SentToTemplateSuccessDelegate onSuccess,
            ErrorDelegate onError,
            ProgressDelegate onProgress,
            StringBuilder cancelTokenId,
            uint cancelTokenIdCapacity);

        /// <summary>
        /// Modifies an existing template in the backend system by appending an additional document.
        /// The OnSuccess callback will be executed with the template id if the operation was successful.
        /// </summary>
        /// <param name="templateId">The id of the template to modify</param>
        /// <param name="documentName">The file name of the document being printed</param>
        /// <param name="content">The binary bits of the file being uploaded for the document</param>
        /// <param name="contentSize">The size of the binary bits of the file being uploaded for the document</param>
        /// <param name="onSuccess">The callback function to execute when the operation was successful</param>
        /// <param name="onError">The callback function to execute when there was a failure with the operation</param>
        [DllImport("DocuSign.RestAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ModifyTemplate(
            string templateId,
            int documentId,
            string documentName,
            byte[] content,
            uint contentSize,
            string checksum,
            string base64,
            bool useBase64,
            string accessToken,
            ModifyTemplateSuccessDelegate onSuccess,
            ErrorDelegate onError,
            ProgressDelegate onProgress,
            StringBuilder cancelTokenId,
            uint cancelTokenIdCapacity);

        /// <summary>
        /// Input to this function is a search query.  This function returns corresponding templates
        /// </summary>
        [DllImport("DocuSign.RestAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SearchForTemplate(
            string searchText,
            string userFilter,
            string orderBy,
            int count,
            string accessToken,
            SearchSuccessDelegate onSuccess,
            ErrorDelegate onError,
            StringBuilder cancelTokenId,
            uint cancelTokenIdCapacity);

        /// <summary>
        /// Input to this function is a template Id.  This function returns information on the document(s) in the template
        /// </summary>
        [DllImport("DocuSign.RestAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetTemplateDocuments(
            string templateId,
            string accessToken,
            GetTemplateDocumentsSuccessDelegate onSuccess,
            ErrorDelegate onError);

        /// <summary>
        /// Asks the library to stop the request whose id it wrote into the cancelTokenId buffer of
        /// an upload or search call, so pass that buffer's text back unchanged.
        /// </summary>
        [DllImport("DocuSign.RestAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void CancelRequest(
            string cancelTokenId);

        /// <summary>
        /// Fetches a url for viewing an existing envelope; the url arrives through onSuccess rather
        /// than as a return value.
        /// </summary>
        [DllImport("DocuSign.RestAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RetrieveEnvelopeUrl(
            string envelopeId,
            string accessToken,
            RetrieveEnvelopeUrlSuccessDelegate onSuccess,
            ErrorDelegate onError);

        /// <summary>
        /// Takes the same url callback type as RetrieveEnvelopeUrl, so one handler can serve both
        /// envelope and template urls.
        /// </summary>
        [DllImport("DocuSign.RestAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RetrieveTemplateUrl(
            string templateId,
            string accessToken,
            RetrieveEnvelopeUrlSuccessDelegate onSuccess,
            ErrorDelegate onError);

        /// <summary>
        /// Both outcomes use ErrorDelegate, so the success callback also receives two strings; a
        /// handler must tell success from failure by which delegate fired, not by its arguments.
        /// </summary>
        [DllImport("DocuSign.RestAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void UploadChunkedContent(
            string documentName,
            byte[] content,
            uint contentSize,
            string checksum,
            string accessToken,
            ErrorDelegate onSuccess,
            ErrorDelegate onError);

        #endregion Unmanaged Methods

        #region Delegates

        /// <summary>
        /// Every delegate passed to these calls must stay referenced until the library has finished
        /// calling it; if the garbage collector collects a delegate first, the native callback
        /// jumps into freed memory.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void LoginSuccessDelegate(
            string accessToken,
            string accountId);

        /// <summary>
        /// Unlike the other callbacks, this one declares Ansi text explicitly, which matches the
        /// CharSet used on SendToSign.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate void SentToSignSuccessDelegate(string url);

        /// <summary>
        /// Receives the id of the envelope just created; keep it for later SendToExistingEnvelope
        /// or RetrieveEnvelopeUrl calls.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SentToNewSuccessDelegate(string envelopeId);

        /// <summary>
        /// Takes no arguments, so the caller must already hold the envelope id it sent to.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SentToExistingSuccessDelegate();

        /// <summary>
        /// Receives the id of the newly created template, which ModifyTemplate and
        /// RetrieveTemplateUrl later take.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SentToTemplateSuccessDelegate(string templateId);

        /// <summary>
        /// Takes no arguments; the template id is the one the caller passed to ModifyTemplate.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ModifyTemplateSuccessDelegate();

        /// <summary>
        /// SizeParamIndex 1 points at numTemplates, so the marshaller builds an array of exactly
        /// that many entries; with zero the array is empty.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SearchSuccessDelegate(
    [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)]
    Template[] templates, int numTemplates);

        /// <summary>
        /// SizeParamIndex 1 points at numDocuments, which sets how many Document entries are
        /// marshalled from the native array.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void GetTemplateDocumentsSuccessDelegate(
    [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)]
    Document[] documents, int numDocuments);

        /// <summary>
        /// Shared by RetrieveEnvelopeUrl and RetrieveTemplateUrl.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void RetrieveEnvelopeUrlSuccessDelegate(string url);

        /// <summary>
        /// Shared failure callback for every call, and also the success callback of
        /// UploadChunkedContent.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ErrorDelegate(string errorCode, string errorMessage);

        /// <summary>
        /// Reports upload progress as a double; the scale is set by the native library.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ProgressDelegate(double progress);

        #endregion Delegates
    }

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
        public string LastModifiedDate;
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
