using System;

namespace DocuSign.PrintDriverApplication.RestAPI
{
    /// <summary>
    /// An error answer from the REST service: its error code and message.
    /// </summary>
    public class ApiException : Exception
    {
        public string Code { get; private set; }

        public ApiException(string code, string message) : base(message)
        {
            Code = code;
        }
    }
}
