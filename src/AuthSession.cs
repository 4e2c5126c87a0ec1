/*
 * Runs the signing service's two client operations, fetching certificates and signing data, as
 * blocking calls wrapped in a login-and-retry policy. RequestGetCert and RequestSign run their
 * async sequence on the thread pool under App's cancellation token and block for the result.
 * Perform first makes sure a bearer token exists, and PerformWithRetries prompts for login again
 * once when the server answers unauthorized or app-update-required. The token and the certificate
 * cache are static fields shared by every call. Every HTTP request goes through HttpTransact,
 * which attaches the token, logs the exchange with the token masked, and turns any non-200 status
 * into an ErrorCodeException.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Frontend.ExtensionMethods;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Frontend {
    using static App;

    public static class AuthSession {
        /// <summary>
        /// Failure codes reach callers as the byte ErrorCode of ErrorCodeException; values count up
        /// from zero in declaration order, so no_error is 0 and general_error is 10, and reordering
        /// the members changes every reported code.
        /// </summary>
        enum error_code : uint {
            no_error,
            pipe_not_found,
            pipe_busy,
            user_canceled_login,
            user_canceled_auth,
            stop_requested,
            auth_failed,
            http_unauthorized,
            http_not_found,
            http_app_update_required,
            general_error
        };

        /// <summary>
        /// Bearer token from the login window; null means the next Perform prompts for login, and
        /// HttpTransact resets it to null on any 401 response.
        /// </summary>
        private static string _authToken = null;
        /// <summary>
        /// Certificates from the first successful fetch; later RequestGetCert calls return this
        /// same array without contacting the server.
        /// </summary>
        private static Certificate[] _cachedCerts = null;

        public static Certificate[] RequestGetCert() {
            // Task.Run keeps the async sequence off the caller's synchronization context, and
            // GetAwaiter().GetResult() rethrows the original exception rather than an
            // AggregateException, which PerformWithRetries needs in order to match error codes.
            return Perform(() => Task.Run(async () => await SequenceGetCert(), CancellationToken).GetAwaiter().GetResult());
        }

        public static byte[] RequestSign(ISigningMechanism sigMech, byte[] data) {
            return Perform(() =>
                Task.Run(async () => await SequenceSign(sigMech, data), CancellationToken).GetAwaiter().GetResult());
        }

        /// <summary>
        /// Allows one token refresh per request: with no token it prompts now and leaves zero
        /// retries, otherwise it keeps one retry for a rejected token. Example: with a token cached
        /// and a 401 reply, the user is prompted once and the call repeats; a second 401 is
        /// rethrown.
        /// </summary>
        private static TResult Perform<TResult>(Func<TResult> func) {
            int additionalTries = 1;

            if (_authToken == null) {
                UserRefreshAuthToken();
                --additionalTries;
            }

            return PerformWithRetries(additionalTries, func);
        }

        private static TResult PerformWithRetries<TResult>(int triesLeft, Func<TResult> func) {
            try {
                return func();
            } catch (Exception e) {
                Log(e);
                // Runs for every failure, before the exception is classified.
                ResetHttpClient();
                switch (e) {
                    // Only these two codes lead to a new login; the byte code is cast back to the
                    // enum for the comparison.
                    case ErrorCodeException ece when (error_code)ece.ErrorCode is error_code.http_unauthorized or error_code.http_app_update_required:
                        if (triesLeft == 0)
                            throw;
                        UserRefreshAuthToken();
                        // The whole sequence reruns from the start with the new token, so a sign
                        // request creates a fresh signing session.
                        return PerformWithRetries(--triesLeft, func);
                    case OperationCanceledException canceledException:
                        // Cancellation through App's token surfaces as stop_requested, so callers
                        // get an error code rather than a bare cancellation.
                        throw new ErrorCodeException("operation canceled", (byte)error_code.stop_requested, canceledException);
                    default:
                        throw;
                }
            }
        }

        private static void UserRefreshAuthToken() {
            Log();

            var authToken = LoginWindow.GetAuthToken();
            // A null or empty token, such as when the login window is closed, aborts with
            // user_canceled_login and leaves the previous token untouched.
            if (string.IsNullOrEmpty(authToken))
                throw new ErrorCodeException("authToken is null or empty", (byte)error_code.user_canceled_login);
            _authToken = authToken;
        }

        private static async Task<Certificate[]> SequenceGetCert() {
            Log();

            // A failed fetch throws before the assignment, so the cache stays null and the next
            // call tries again.
            if (_cachedCerts is null) {
                _cachedCerts = await WebsignGetCertificates(closeConnection: true);
                Log($"stored {_cachedCerts.Length} certificate(s) in cache");
            }

            Log($"returning {_cachedCerts.Length} certificate(s) from cache");
            return _cachedCerts;
        }

        private static async Task<byte[]> SequenceSign(ISigningMechanism sigMech, byte[] data) {
            Log();

            // The order is required: the session id ties upload, sign and authorize together, and
            // the file id from the upload is what the signed result is downloaded under. The auth
            // code is asked for only after the sign request, and the download happens only once
            // authorization succeeded.
            var sessionId = await WebsignCreateSession();
            var fileId = await WebsignUploadJson(sessionId, sigMech, data);
            await WebsignSign(sessionId, sigMech, closeConnection: true);
            var authCode = UserGetAuthCode();
            // A false authorization flag is not an HTTP error, so it becomes auth_failed and does
            // not trigger the login retry.
            if (!await WebsignAuthorize(sessionId, authCode))
                throw new ErrorCodeException("authorize failed", (byte)error_code.auth_failed);
            // Stored only after the server accepted the code.
            AuthCodeWindow.LastCorrectAuthCode = authCode;
            return await WebsignDownload(fileId, closeConnection: true);
        }

        static async Task<Certificate[]> WebsignGetCertificates(bool closeConnection = false) {
            var json = await HttpGetJson(
                App.WebsignConfig.ApiUri.AppendPath("api/certificates/get"), closeConnection
            );
            // Expects response.certificates to be an array whose items hold the base64 fields
            // value, keyId.value, issuer.value, serial.value and subject.value.
            var jsonCertificateList = json["response"]["certificates"];
            var certificates = jsonCertificateList.Select(jsonCert => {
                var der = Convert.FromBase64String((string)jsonCert["value"]);
                byte[] publicExponent, modulus;
                // Modulus and exponent are taken from the certificate's own RSA public key, so
                // each certificate must carry an RSA key; the X509Certificate2 is disposed once
                // they are extracted.
                using (var x509 = new X509Certificate2(der)) {
                    (publicExponent, modulus) = x509.GetRSAPublicKey().ExportParameters(false);
                }
                return new Certificate(
                    Convert.FromBase64String((string)jsonCert["keyId"]["value"]),
                    der,
                    Convert.FromBase64String((string)jsonCert["issuer"]["value"]),
                    Convert.FromBase64String((string)jsonCert["serial"]["value"]),
                    Convert.FromBase64String((string)jsonCert["subject"]["value"]),
                    modulus,
                    publicExponent
                );
            });

            // Select is lazy; ToArray runs the decoding here, so a malformed entry throws from
            // this line.
            return certificates.ToArray();
        }

        static async Task<string> WebsignCreateSession(bool closeConnection = false) {
            var requestBody = new JObject();
            var responseBody = await HttpPostJson(
                App.WebsignConfig.ApiUri.AppendPath("api/signingsession/CreateSession"), requestBody, closeConnection
            );
            return (string)responseBody["response"]["signingSessionId"];
        }

        static async Task<string> WebsignUploadJson(string sessionId, ISigningMechanism sigMech, byte[] data, bool closeConnection = false) {
            // The file name depends on the mechanism: data.digestinfo.pkcs1 for Pkcs11V15Mechanism
            // and data.hash.pkcs1 for any other; the bytes go as base64.
            var requestBody = new JObject {
                { "signingSessionId", sessionId },
                {
                    "files", new JArray {
                        new JObject {
                            { "name", "data." + (sigMech is Pkcs11V15Mechanism ? "digestinfo" : "hash") + ".pkcs1" },
                            { "content", Convert.ToBase64String(data) }
                        }
                    }
                }
            };
            var responseBody = await HttpPostJson(
                App.WebsignConfig.ApiUri.AppendPath("api/file/uploadjson"), requestBody, closeConnection
            );
            return (string)responseBody["response"]["fileId"];
        }

        static async Task WebsignSign(string sessionId, ISigningMechanism sigMech, bool closeConnection = false) {
            var requestBody = new JObject { { "signingSessionId", sessionId } };
            // PSS parameters are added only for Pkcs11PssMechanism, with the salt length sent as a
            // string.
            if (sigMech is Pkcs11PssMechanism pssmech) {
                requestBody.Add("pssparams", new JObject {
                    { "hashalgorithm", pssmech.Hash },
                    { "maskalgorithm", pssmech.Mgf },
                    { "saltlength", pssmech.SaltLen.ToString() }
                });
            }

            await HttpPostJson(
                App.WebsignConfig.ApiUri.AppendPath("api/paperlessfilessign/sign"), requestBody, closeConnection
            );
        }

        static string UserGetAuthCode() {
            Log();

            var authCode = AuthCodeWindow.GetAuthCode();
            // The code itself is kept out of the log.
            Log("authCode: \"value-omitted-from-log\"");
            if (string.IsNullOrEmpty(authCode))
                throw new ErrorCodeException("authCode is null or empty", (byte)error_code.user_canceled_auth);
            return authCode;
        }

        static async Task<bool> WebsignAuthorize(string sessionId, string authCode, bool closeConnection = false) {
            var requestBody = new JObject {
                { "signingSessionId", sessionId },
                { "authorizationCode", authCode },
            };
            var json = await HttpPostJson(
                App.WebsignConfig.ApiUri.AppendPath("api/paperlessfilessign/authorize"), requestBody, closeConnection
            );
            // The key must match the response exactly, spelling included; a missing key makes the
            // bool cast fail.
            return (bool)json["response"]["authorizationSucceded"];
        }

        static async Task<byte[]> WebsignDownload(string fileId, bool closeConnection = false) {
            return await HttpGetBinary(
                App.WebsignConfig.ApiUri.AppendPath("api/file/download/" + fileId), closeConnection
            );
        }

        static async Task<JObject> HttpGetJson(Uri requestUri, bool closeConnection) {
            var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
            request.Headers.Accept.ParseAdd("application/json; charset=utf-8");

            var response = await HttpTransact(request, closeConnection);
            // A body that is not a JSON object throws here from JObject.Parse.
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        static async Task<JObject> HttpPostJson(Uri requestUri, JObject requestBody, bool closeConnection) {
            var request = new HttpRequestMessage(HttpMethod.Post, requestUri) {
                Content = new StringContent(requestBody.ToString(), Encoding.UTF8, "application/json")
            };
            request.Headers.Accept.ParseAdd("application/json; charset=utf-8");

            var response = await HttpTransact(request, closeConnection);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        static async Task<byte[]> HttpGetBinary(Uri requestUri, bool closeConnection) {
            var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
            request.Headers.Accept.ParseAdd("application/octet-stream");

            var response = await HttpTransact(request, closeConnection);
            return await response.Content.ReadAsByteArrayAsync();
        }

        static async Task<HttpResponseMessage> HttpTransact(HttpRequestMessage request, bool closeConnection) {
            var headers = request.Headers;
            // The token is read on each request, so a retry after a refresh sends the new
            // _authToken.
            headers.Authorization = new AuthenticationHeaderValue("Bearer", _authToken);
            // The sequences pass true for the certificate fetch, the sign request and the
            // download.
            headers.ConnectionClose = closeConnection;

            // Logging happens before sending; LogHttpRequest puts the real Authorization header
            // back before SendAsync runs.
            await LogHttpRequest(request);
            // ResponseContentRead buffers the whole body, which lets LogHttpResponse read it and
            // the caller read it again afterwards.
            var response = await App.HttpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, App.CancellationToken);
            await LogHttpResponse(response);

            // Only 200 counts as success; any other status, including other 2xx codes, throws.
            if (response.StatusCode != HttpStatusCode.OK) {
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                    _authToken = null;
                throw new ErrorCodeException(
                    $"http failure {(int)response.StatusCode}", (byte)ToErrorCode(response.StatusCode)
                );
            }

            return response;
        }

        static error_code ToErrorCode(HttpStatusCode responseError) {
            // Unlisted statuses, including other 4xx and 5xx codes, become general_error; 427 is
            // the only status mapped to http_app_update_required.
            return responseError switch {
                HttpStatusCode.Unauthorized => error_code.http_unauthorized,
                HttpStatusCode.NotFound => error_code.http_not_found,
                (HttpStatusCode)427 => error_code.http_app_update_required,
                _ => error_code.general_error
            };
        }

        static async Task LogHttpRequest(HttpRequestMessage request) {
            var headers = request.Headers;
            var origAuth = headers.Authorization;
            // The placeholder replaces the bearer token only while the message is formatted,
            // keeping the token out of the log.
            headers.Authorization = new AuthenticationHeaderValue("value-omitted-from-log");

            await LogHttpMessage(request, request.Content);

            headers.Authorization = origAuth;
        }

        static async Task LogHttpResponse(HttpResponseMessage response) {
            await LogHttpMessage(response, response.Content);
        }

        static async Task LogHttpMessage(object message, HttpContent content) {
            var debugString = new StringBuilder();
            debugString.Append(message);
            // Bodies are logged only when the content type declares a charset of exactly "utf-8",
            // as the JSON requests built with StringContent and Encoding.UTF8 do; any other
            // content logs headers only.
            if ((content?.Headers.ContentType?.CharSet ?? string.Empty) == "utf-8") {
                debugString.AppendLine();
                debugString.Append(await content.ReadAsStringAsync());
            }
            Log(debugString.ToString());
        }
    }
}
