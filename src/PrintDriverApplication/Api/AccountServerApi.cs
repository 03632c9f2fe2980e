/*
 * Talks to the account server's OAuth endpoints to build the sign-in URL, swap an authorization
 * code or a refresh token for access and refresh tokens, and load the signed-in user's profile and
 * per-account settings. Each call builds its address with MakeApiEndpointUrl, which resolves the
 * host from the registry-selected server instance. PrepareHttpWebRequest then adds an optional
 * bearer header, the application header and any body, and GetResponseString returns the response
 * text, or null after logging a failure. Token results are stored in a UserInfo as secure strings,
 * and the new refresh token goes to App.UpdateRefreshToken. GetUserDetailsViaAccountServer needs
 * UserInfo.AccessToken already set, so a token exchange or refresh must come first.
 */
using DocuSign.PrintDriverApplication.Helpers;
using DocuSign.PrintDriverApplication.Model;
using DocuSign.PrintDriverApplication.Properties;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

using Settings = DocuSign.PrintDriverApplication.Properties.Settings;


namespace DocuSign.PrintDriverApplication.Api
{

    /// <summary>
    /// This class encapsulates the AccountServer-based access of REST APIs used by the DocuSign Print Driver App.
    /// </summary>
    public class AccountServerApi
    {
        /// <summary>
        /// These paths are joined to the configured account server host by MakeApiEndpointUrl.
        /// </summary>
        public const string ACCOUNT_SERVER_OAUTHAUTH_ENDPOINT = "/oauth/auth";
        public const string ACCOUNT_SERVER_OAUTHTOKEN_ENDPOINT = "/oauth/token";
        public const string ACCOUNT_SERVER_USERINFO_ENDPOINT = "/oauth/userInfo";

        public const string ACCOUNT_SERVER_STOP_URL = "https://account.docusign.com/oauth/callback";

        public const string LOOPBACK_URL = "http://localhost:17718/oauth/callback";

        /// <summary>
        /// Swaps an authorization code for tokens with a form POST to /oauth/token. It returns
        /// false on any failure, including a null response, which makes JObject.Parse throw into
        /// the catch below.
        /// </summary>
        internal static bool GetAccessTokenFromAccessCodeViaAccountServer(string accountServerAccessCode, out UserInfo userInfo)
        {
            // Assigned first so the out parameter holds an empty UserInfo on every false return.
            userInfo = new UserInfo();
            App.Logger.LogVersion();
            App.Logger.Log(Logger.Levels.TRACE, "AuthWindow GetAccessTokenFromAccessCodeViaAccountServer entry");
            try
            {
                // Exchange access code for access token
                string apiEndpointUrl = MakeApiEndpointUrl(ACCOUNT_SERVER_OAUTHTOKEN_ENDPOINT, urlEncoded: false);
                // Both the code and the redirect URI are URL-encoded into the form body; the
                // redirect_uri sent is always ACCOUNT_SERVER_STOP_URL.
                var body = $"grant_type=authorization_code&code={HttpUtility.UrlEncode(accountServerAccessCode)}&redirect_uri={HttpUtility.UrlEncode(ACCOUNT_SERVER_STOP_URL)}";
                var webRequest = PrepareHttpWebRequest(apiEndpointUrl, "POST", body, contentType: "application/x-www-form-urlencoded", AccountServerApi.ApiAuthenticationType.None);

                var apiExchangeCodeForToken = JObject.Parse(GetResponseString(webRequest));
                // A response with an "error" field is logged and turned into false; a missing
                // field casts to null and passes.
                var error = (string)apiExchangeCodeForToken["error"];
                if (!String.IsNullOrEmpty(error))
                {
                    App.Logger.Log(Logger.Levels.ERROR, error);
                    return false;
                }

                // A response without expires_in makes the double cast throw, which ends in the
                // catch and returns false.
                userInfo = new UserInfo
                {
                    AccessToken = ((string)apiExchangeCodeForToken["access_token"]).ConvertToSecureString(),
                    RefreshToken = ((string)apiExchangeCodeForToken["refresh_token"]).ConvertToSecureString(),
                    TokenExpiresIn = TimeSpan.FromSeconds((double)apiExchangeCodeForToken["expires_in"])
                };
                // The plain refresh token string, not the secure copy, is passed to
                // App.UpdateRefreshToken.
                App.UpdateRefreshToken((string) apiExchangeCodeForToken["refresh_token"]);
                return true;
            }
            catch(Exception ex)
            {
                App.Logger.Log(Logger.Levels.ERROR, "AuthWindow GetAccessTokenFromAccessCodeViaAccountServer response parsing error");
                App.Logger.Log(Logger.Levels.ERROR, ex);
                return false;
            }
        }

        /// <summary>
        /// Fills userInfo from /oauth/userInfo, then makes two settings requests per account to
        /// read template permissions and the OCR flag. Each request sends userInfo.AccessToken as a
        /// bearer token.
        /// </summary>
        public static void GetUserDetailsViaAccountServer(UserInfo userInfo)
        {
            var apiEndpointUrl = MakeApiEndpointUrl(ACCOUNT_SERVER_USERINFO_ENDPOINT, urlEncoded: false);
            // This line sits outside the try, so a failure to build the request goes straight to
            // the caller. A failed response gives null, which makes the parse below throw into the
            // catch.
            var strResponse = GetResponseString(PrepareHttpWebRequest(apiEndpointUrl, "GET", null, contentType: "application/json", ApiAuthenticationType.BearerToken, userInfo: userInfo));
            
            try
            {
                var apiResponse = JObject.Parse(strResponse);
                App.Logger.Log(Logger.Levels.DEBUG, $"/oauth/userInfo response: {strResponse}");

                // The "sub" value becomes UserId, which is used again in each user settings URL
                // below.
                userInfo.UserName = (string)apiResponse.SelectToken("name");
                userInfo.UserId = (string)apiResponse.SelectToken("sub");
                userInfo.UserEmail = (string)apiResponse.SelectToken("email");
                App.Logger.Log(Logger.Levels.TRACE, $"AuthWindow User sign-in: {userInfo.UserName} {userInfo.UserId} {userInfo.UserEmail} ");
                // The account list is replaced, but CurrentAccount is not reset, so an earlier
                // value stays unless an account is marked default.
                userInfo.Accounts = new List<Account>();

                // A response without "accounts" makes this loop throw into the catch.
                foreach (var account in apiResponse["accounts"])
                {
                    // For each account, retrieve the accounts array
                    Account newAccount = new Account();
                    newAccount.AccountIdGuid = account.SelectToken("account_id").ToString();
                    newAccount.AccountName = account.SelectToken("account_name").ToString();
                    newAccount.BaseUrl = account.SelectToken("base_uri").ToString();
                    App.Logger.Log(Logger.Levels.TRACE, $"List of accounts");
                    App.Logger.Log(Logger.Levels.TRACE, $" account: {newAccount.AccountIdGuid} {newAccount.AccountName} {newAccount.BaseUrl} ");
                    userInfo.Accounts.Add(newAccount);

                    // A JSON boolean prints as "True", so the comparison ignores case. If several
                    // accounts are marked default, the last one wins.
                    if(account["is_default"] != null
                        && account["is_default"].ToString().Equals("true", StringComparison.InvariantCultureIgnoreCase))
                    {
                        userInfo.CurrentAccount = newAccount;
                    }

                }

                if(userInfo.CurrentAccount == null)
                {
                    // Without a default account, the first one becomes current. An empty list
                    // makes the index throw into the catch.
                    userInfo.CurrentAccount = userInfo.Accounts[0];
                }


                // for each account, inspect the user settings to get the account defaults
                if (userInfo.Accounts.Count > 0)
                {
                    foreach (var account in userInfo.Accounts)
                    {
                        // The user settings URL has the form
                        // {base_uri}/restapi/{ApiVersion}/accounts/{account
                        // id}/users/{sub}/settings.
                        string baseUri = account.BaseUrl;
                        // call endpoint for user permissions
                        var webRequest = PrepareHttpWebRequest(baseUri + "/restapi/" + App.RegistryService.ApiVersion + "/accounts/" + account.AccountIdGuid + "/users/" + userInfo.UserId + "/settings", "GET", null, contentType: "application/json", ApiAuthenticationType.BearerToken, userInfo: userInfo);
                        var userPermissionsResponse = JObject.Parse(GetResponseString(webRequest));

                        // call endpoint for account settings 
                        webRequest = PrepareHttpWebRequest(baseUri + "/restapi/" + App.RegistryService.ApiVersion + "/accounts/" + account.AccountIdGuid + "/settings", "GET", null, contentType: "application/json", ApiAuthenticationType.BearerToken, userInfo: userInfo);
                        // Account settings use the same base without the user segment. Both
                        // responses must parse, or the catch ends the whole call.
                        var accountPermissionsResponse = JObject.Parse(GetResponseString(webRequest));

                        App.Logger.Log(Logger.Levels.DEBUG, "Inspecting user settings");

                        //inspect the user settings to get the template permissions for that account
                        JToken info = userPermissionsResponse.SelectToken("$..userSettings[?(@.name=='canManageTemplates')].value");

                        // The JSONPath query searches at any depth for a userSettings entry named
                        // canManageTemplates. Without one, a top-level canManageTemplates property
                        // is used, and if that is also absent, ToString on null throws into the
                        // catch.
                        if (info == null)
                        {
                            account.TemplatePermissions = userPermissionsResponse["canManageTemplates"].ToString();
                        }
                        else
                        {
                            account.TemplatePermissions = info.ToString();
                        }

                        JToken allowOcrSetting = accountPermissionsResponse["allowOcrOfEnvelopeDocuments"];
                        // bool.TryParse accepts "true" or "false" in any case; a missing or other
                        // value leaves CanUseOcr unchanged.
                        if (allowOcrSetting != null && bool.TryParse(allowOcrSetting.Value<string>(), out bool canUse))
                        {
                            account.CanUseOcr = canUse;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // The generic error box is shown before logging and rethrowing, so callers still
                // receive the exception.
                System.Windows.MessageBox.Show(Resources.ErrorMessage_Generic_Message, Resources.ErrorMessage_Generic_Title,
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                App.Logger.Log(Logger.Levels.ERROR, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Refreshes the tokens in place on an existing UserInfo. It returns false without any
        /// network call when the user or its refresh token is missing or empty.
        /// </summary>
        public static bool GetAccessTokenFromRefreshTokenViaAccountServer(UserInfo user)
        {
            App.Logger.LogVersion();
            App.Logger.Log(Logger.Levels.TRACE, "AuthWindow GetAccessTokenFromRefreshTokenViaAccountServer entry.");
            if (user == null
                || user.RefreshToken == null
                || string.IsNullOrEmpty(user.RefreshToken.ConvertToString()))
            {
                App.Logger.Log(Logger.Levels.ERROR, "AuthWindow  GetAccessTokenFromRefreshTokenViaAccountServer - No access token");
                return false;
            }

            try
            {
                string apiEndpointUrl = MakeApiEndpointUrl(ACCOUNT_SERVER_OAUTHTOKEN_ENDPOINT, urlEncoded: false);
                var body = "grant_type=refresh_token&refresh_token=" + user.RefreshToken.ConvertToString();
                var webRequest = PrepareHttpWebRequest(apiEndpointUrl, "POST", body, contentType: "application/x-www-form-urlencoded", ApiAuthenticationType.None);

                var apiExchangeCodeForToken = JObject.Parse(GetResponseString(webRequest));
                // No error field is checked here. The fields are assigned one by one, so if the
                // expires_in cast throws, AccessToken and RefreshToken already hold the new
                // values.
                user.AccessToken = ((string)apiExchangeCodeForToken["access_token"]).ConvertToSecureString();
                user.RefreshToken = ((string)apiExchangeCodeForToken["refresh_token"]).ConvertToSecureString();
                user.TokenExpiresIn = TimeSpan.FromSeconds((double)apiExchangeCodeForToken["expires_in"]);
                App.UpdateRefreshToken((string)apiExchangeCodeForToken["refresh_token"]);
                return true;
            }
            catch(Exception ex)
            {
                App.Logger.Log(Logger.Levels.ERROR, "AuthWindow GetAccessTokenFromRefreshTokenViaAccountServer error.");
                App.Logger.Log(Logger.Levels.ERROR, ex);
                return false;
            }
        }

        /// <summary>
        /// Builds a new UserInfo from a stored refresh token and loads its details. It returns null
        /// on an empty token, an error field or any exception, including one rethrown by
        /// GetUserDetailsViaAccountServer after its error box.
        /// </summary>
        public static UserInfo GetAccessTokenFromRefreshTokenViaAccountServer(string token)
        {

            App.Logger.LogVersion();
            App.Logger.Log(Logger.Levels.TRACE, "PersistLogin GetAccessTokenFromRefreshTokenViaAccountServer entry.");
            if (string.IsNullOrEmpty(token))
            {
                App.Logger.Log(Logger.Levels.ERROR, "PersistLogin  GetAccessTokenFromRefreshTokenViaAccountServer - No access token");
                return null;
            }

            try
            {
                string apiEndpointUrl = MakeApiEndpointUrl(ACCOUNT_SERVER_OAUTHTOKEN_ENDPOINT, urlEncoded: false);
                var body = "grant_type=refresh_token&refresh_token=" + token;
                var webRequest = PrepareHttpWebRequest(apiEndpointUrl, "POST", body, contentType: "application/x-www-form-urlencoded", ApiAuthenticationType.None);

                var apiExchangeCodeForToken = JObject.Parse(GetResponseString(webRequest));
                var error = (string)apiExchangeCodeForToken["error"];
                if (!String.IsNullOrEmpty(error))
                {
                    App.Logger.Log(Logger.Levels.ERROR, error);
                    return null;
                    
                }

                var userInfo = new UserInfo
                {
                    AccessToken = ((string)apiExchangeCodeForToken["access_token"]).ConvertToSecureString(),
                    RefreshToken = ((string)apiExchangeCodeForToken["refresh_token"]).ConvertToSecureString(),
                    TokenExpiresIn = TimeSpan.FromSeconds((double)apiExchangeCodeForToken["expires_in"])
                };

                App.UpdateRefreshToken((string)apiExchangeCodeForToken["refresh_token"]);
                // This runs only after the new access token is set, because the details requests
                // authenticate with it.
                AccountServerApi.GetUserDetailsViaAccountServer(userInfo);
                return userInfo;
            }
            catch (Exception ex)
            {
                App.Logger.Log(Logger.Levels.ERROR, "PersistLogin GetAccessTokenFromRefreshTokenViaAccountServer error.");
                App.Logger.Log(Logger.Levels.ERROR, ex);
                return null;
            }
        }

        /// <summary>
        /// Builds the browser sign-in URL for the authorization-code flow; a null or empty
        /// redirectUri falls back to ACCOUNT_SERVER_STOP_URL.
        /// </summary>
        internal static string CreateAuthUrl(string redirectUri = null)
        {
            try
            {
                string accountServerClientId = GetAccountServerClientId();

                // The values are separated by spaces, and UrlEncode turns each space into "+" in
                // the query.
                const string ACCOUNT_SERVER_FLAVORS = "no_advertisement no_sign_up no_cancellation";
                
                // urlEncoded: true makes MakeApiEndpointUrl join plain strings, so the escaped
                // query stays as built.
                string authUrl = MakeApiEndpointUrl(ACCOUNT_SERVER_OAUTHAUTH_ENDPOINT + $"?client_id={HttpUtility.UrlEncode(accountServerClientId)}&redirect_uri={HttpUtility.UrlEncode(!string.IsNullOrEmpty(redirectUri) ? redirectUri:ACCOUNT_SERVER_STOP_URL)}&response_type=code&state=info&scope=all&ui_flavors={HttpUtility.UrlEncode(ACCOUNT_SERVER_FLAVORS)}", urlEncoded: true);
                // The catch wraps every failure, including this check's own exception, in the
                // outer "Unable to assemble" message.
                if (!Uri.IsWellFormedUriString(authUrl, UriKind.Absolute))
                {
                    throw new ApplicationException("Assembled AccountServer AuthUrl is not a well-formed uri.");
                }

                return authUrl;
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Unable to assemble AccountServer OauthEndpoint. Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// When a body is given, it is written right away, so the returned request is ready for
        /// GetResponse and its headers can no longer be changed.
        /// </summary>
        private static HttpWebRequest  PrepareHttpWebRequest(string url, string httpMethod = "GET", string body = null, string contentType = "application/json", ApiAuthenticationType apiAuthenticationType = ApiAuthenticationType.BearerToken, NameValueCollection additionalHeaders = null, UserInfo userInfo = null)
        {

            HttpWebRequest request;
            try
            {
                request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = httpMethod;

                // Only BearerToken adds a header. It also needs a non-null userInfo, or the
                // exception becomes "Failed to prepare request."
                if (apiAuthenticationType != ApiAuthenticationType.None)
                {
                    AddAuthenticationToWebRequest(userInfo, request, apiAuthenticationType);
                }

                // Add any additional headers and the application identification header.
                if (additionalHeaders != null)
                {
                    request.Headers.Add(additionalHeaders);
                }

                // Every request carries this header: "DSPD " followed by the app version.
                request.Headers.Add("X-DocuSign-Application", "DSPD " + App.GetVersionNumber());

                // Accept type and infomration. For proper handling by the API.
                request.Accept = "application/json";

                // Body may also be supplied to the webRequest for actions like POST or SET
                if (!String.IsNullOrEmpty(body))
                {
                    // The headers and content type are set before GetRequestStream because
                    // HttpWebRequest rejects header changes once the request stream is open.
                    request.ContentType = contentType;
                    request.ContentLength = body.Length;
                    Stream oRequestWriter = request.GetRequestStream();
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    oRequestWriter.Write(data, 0, body.Length);
                    oRequestWriter.Close();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a connection error raised while opening the request
                // stream, surfaces as this exception with the original inside.
                throw new ApplicationException("Failed to prepare request.", ex);
            }

            return request;
        }
        
        /// <summary>
        /// Returns the response body, or null after logging when the request fails. It never
        /// rethrows, so callers can detect failure only through the null.
        /// </summary>
        private static string GetResponseString(WebRequest webRequest)
        {
            string responseText = null;

            try
            {

                // GetLeftPart(UriPartial.Path) logs the scheme, host and path and leaves out any
                // query string.
                App.Logger.Log(Logger.Levels.TRACE, "AuthWindow WebRequest: " + webRequest.RequestUri.GetLeftPart(UriPartial.Path));
                using (Stream responseStream = webRequest.GetResponse().GetResponseStream())
                {
                    using (StreamReader streamReader = new StreamReader(responseStream))
                    {
                        responseText = streamReader.ReadToEnd();
                    }
                }
            }
            catch (WebException wbex)
            {
                // For HTTP error statuses, " Details: " and the server's error body are appended
                // to the message, which is only logged.
                var additionalError = wbex.Message;

                using (var response = wbex.Response)
                {
                    if (response != null)
                    {
                        using (Stream stream = response.GetResponseStream())
                        {
                            if(stream != null)
                            {
                                using (var reader = new StreamReader(stream))
                                {
                                    additionalError += " Details: " + reader.ReadToEnd();
                                }
                            }
                        }
                    }
                }
                App.Logger.Log(Logger.Levels.ERROR, "AuthWindow WebResponse has an WebException: " + additionalError);
                App.Logger.Log(Logger.Levels.ERROR, wbex);
            }
            catch (Exception ex)
            {
                App.Logger.Log(Logger.Levels.ERROR, "Unexpected exception while getting WebResponse.");
                App.Logger.Log(Logger.Levels.ERROR, ex);
            }

            return responseText;
        }

        /// <summary>
        /// For BearerToken, sets the Authorization header to "bearer &lt;token&gt;"; any other type
        /// leaves the request unchanged.
        /// </summary>
        private static void AddAuthenticationToWebRequest(UserInfo userInfo, WebRequest webRequest, ApiAuthenticationType apiAuthenticationType = ApiAuthenticationType.BearerToken)
        {

            if (apiAuthenticationType == ApiAuthenticationType.BearerToken)
            {
                string bearerToken = "bearer " + userInfo.AccessToken.ConvertToString();
                webRequest.Headers.Add("Authorization", bearerToken);
            }
        }

        /// <summary>
        /// Puts site in front of the endpoint, or the configured account server host when site is
        /// null.
        /// </summary>
        private static string MakeApiEndpointUrl(string endpoint, string site = null, bool urlEncoded = false)
        {
            try
            {
                string accountServerInstanceUrl = GetAccountServerInstance();

                if (urlEncoded)
                {
                    // Plain concatenation keeps an escaped query as built, whereas Uri.ToString
                    // would return it unescaped.
                    return (site ?? accountServerInstanceUrl) + endpoint;
                }

                return new Uri(new Uri(site ?? accountServerInstanceUrl), endpoint).ToString();
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Unable to assemble API endpoint. Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// ServerInstance 1000 selects the registry's CustomServerInstance. Any other value indexes
        /// the AccountServer setting, so it must be a valid index there.
        /// </summary>
        internal static string GetAccountServerInstance()
        {
            string sInstance = App.RegistryService.ServerInstance != 1000 ? Settings.Default.AccountServer[App.RegistryService.ServerInstance].ToString() : App.RegistryService.CustomServerInstance;
            // Either source must be an absolute URI, or every endpoint build fails with this
            // exception.
            if (!Uri.IsWellFormedUriString(sInstance, UriKind.Absolute))
            {
                throw new ApplicationException("Configured AccountServer Host is not a valid uri: " + sInstance);
            }

            return sInstance;
        }

        private static string GetAccountServerClientId()
        {
            try
            {
                // A setting that parses as a GUID is returned as it is. Any other value is
                // decrypted from Base64 through CryptoHelper, and any failure becomes an
                // ApplicationException.
                if(Guid.TryParse(Settings.Default.AccountServerClientId, out Guid clientId))
                {
                    // clientId is already in cleartext as a valid GUID
                    return clientId.ToString();
                }

                string decipheredClientId = CryptoHelper.DecryptFromBase64(Settings.Default.AccountServerClientId, null);
                return decipheredClientId;
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Unable to obtain/decipher AccountServer ClientId. Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Only None and BearerToken change what a request carries; the other values add no header.
        /// </summary>
        enum ApiAuthenticationType
        {
            None,
            IntKeyOnly,
            EmailAndPwd,
            BearerToken,
            OAuthClientSecret
        }
    }
}
