using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using HtmlAgilityPack;

namespace Frontend;

/// <summary>
/// Drives the implicit-grant sign-in as plain HTTP steps: authorize, load the login page, post
/// credentials, then read the access token from the final redirect. Every redirect and form is
/// checked against the configured server before it is followed.
/// </summary>
public class OAuth2Client
{
    private const string _authorizeEndpointPath = "/oauth2/authorize";

    private const string _accountLoginPath = "/account/login";

    private readonly string _authorizationServerUrl;

    private readonly Guid _clientId;

    private readonly string _redirectUri;

    private readonly Guid _webSignApiResourceId;

    public OAuth2Client()
    {
        // The trailing slash is trimmed so that appending "/oauth2/authorize" or "/account/login"
        // never yields a double slash.
        _authorizationServerUrl = App.WebsignConfig.AuthServerUri.OriginalString.TrimEnd('/');
        _clientId = App.WebsignConfig.ClientId;
        _redirectUri = App.WebsignConfig.RedirectUri.OriginalString;
        _webSignApiResourceId = App.WebsignConfig.ApiResourceId;
    }

    /// <summary>
    /// Returns Success with a token, InvalidCredentials, or TechnicalError. Failures are reported
    /// through the result, never thrown, because every exception is caught below.
    /// </summary>
    public async Task<AuthenticateResult> Authenticate(string user, string pass)
    {
        App.Log("call");
        try
        {
            // The redirect_uri is URL-encoded here, and ValidateAuthorizeURL compares against this
            // same encoded form. The two encodings must stay identical.
            var requestUri = new Uri($"{_authorizationServerUrl}{_authorizeEndpointPath}?client_id={_clientId}&response_type=token&redirect_uri={WebUtility.UrlEncode(_redirectUri)}&resource={_webSignApiResourceId}");
            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, requestUri);
            var httpResponseMessage = await App.HttpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseContentRead, App.CancellationToken);
            // The server must answer with the 302 itself, and its Location must point at this
            // server's login page with a ReturnUrl that repeats these exact authorize parameters.
            if (httpResponseMessage == null || httpResponseMessage.StatusCode != HttpStatusCode.Found || httpResponseMessage.Headers == null || !ValidateExpectedRedirectUri(httpResponseMessage.Headers.Location))
            {
                App.Log($"error initiating authorization - httpstatus={httpResponseMessage?.StatusCode},url={requestUri},redirect location={httpResponseMessage?.Headers?.Location}");
                return new AuthenticateResult
                {
                    Result = LoginResult.TechnicalError
                };
            }

            var httpRequestMessage2 = new HttpRequestMessage(HttpMethod.Get, httpResponseMessage.Headers.Location);
            var httpResponseMessage2 = await App.HttpClient.SendAsync(httpRequestMessage2, HttpCompletionOption.ResponseContentRead, App.CancellationToken);
            if (httpResponseMessage2 == null || httpResponseMessage2.StatusCode != HttpStatusCode.OK)
            {
                App.Log($"error loading login page - httpstatus={httpResponseMessage2?.StatusCode},url={httpResponseMessage.Headers.Location}");
                return new AuthenticateResult
                {
                    Result = LoginResult.TechnicalError
                };
            }

            var str = await httpResponseMessage2.Content.ReadAsStringAsync();
            // On failure the parser has already logged which check on the page failed.
            if (!TryParseLoginPage(str, out var formAction, out var csrfToken))
            {
                return new AuthenticateResult
                {
                    Result = LoginResult.TechnicalError
                };
            }

            // Keeps only the scheme, host and port of the configured server and drops any path.
            // The form action and the later Location are absolute paths appended to this.
            var str2 = new Uri(_authorizationServerUrl).GetLeftPart(UriPartial.Authority);
            var httpRequestMessage3 = new HttpRequestMessage(HttpMethod.Post, new Uri(str2 + formAction))
            {
                Content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("__RequestVerificationToken", csrfToken),

                    new KeyValuePair<string, string>("Username", user),

                    new KeyValuePair<string, string>("Password", pass)
                })
            };
            var httpResponseMessage3 = await App.HttpClient.SendAsync(httpRequestMessage3, HttpCompletionOption.ResponseContentRead, App.CancellationToken);
            // A 200 with no Location means the login page was shown again rather than redirecting,
            // so it is treated as rejected credentials.
            if (httpResponseMessage3 != null && httpResponseMessage3.StatusCode == HttpStatusCode.OK && httpResponseMessage3.Headers.Location == null)
            {
                App.Log("error invalid credentials");
                return new AuthenticateResult
                {
                    Result = LoginResult.InvalidCredentials
                };
            }

            // Success requires a 302, exactly one Set-Cookie header holding exactly one value that
            // starts with ".AspNet.Client", and a Location that is again the expected authorize
            // URL. Anything else falls through to TechnicalError.
            if (httpResponseMessage3 != null && httpResponseMessage3.StatusCode == HttpStatusCode.Found && (httpResponseMessage3.Headers?.Count((a) => a.Key == "Set-Cookie") ?? 0) == 1 && httpResponseMessage3.Headers.First((a) => a.Key == "Set-Cookie").Value.Count() == 1 && httpResponseMessage3.Headers.First((a) => a.Key == "Set-Cookie").Value.First()
                .StartsWith(".AspNet.Client") && ValidateAuthorizeURL(httpResponseMessage3.Headers.Location.OriginalString))
            {
                var httpRequestMessage4 = new HttpRequestMessage(HttpMethod.Get, new Uri(str2 + httpResponseMessage3.Headers.Location));
                var httpResponseMessage4 = await App.HttpClient.SendAsync(httpRequestMessage4, HttpCompletionOption.ResponseContentRead, App.CancellationToken);
                // This last 302 must carry the token in the fragment of a Location on the
                // configured redirect URI's scheme and authority.
                if (httpResponseMessage4 == null || httpResponseMessage4.StatusCode != HttpStatusCode.Found || !TryParseReturnLocationWithToken(httpResponseMessage4.Headers.Location, out var jwtToken))
                {
                    App.Log($"error retrieving jwt token - httpstatus={httpResponseMessage4?.StatusCode}");
                    return new AuthenticateResult
                    {
                        Result = LoginResult.TechnicalError
                    };
                }

                App.Log("login successful");
                return new AuthenticateResult
                {
                    Result = LoginResult.Success, JWTToken = jwtToken
                };
            }

            App.Log($"error invalid response - httpstatus={httpResponseMessage3?.StatusCode},setCookieHeaderCount={httpResponseMessage3?.Headers?.Count((a) => a.Key == "Set-Cookie")},setCookieHeaderValueCount={httpResponseMessage3?.Headers?.Where((a) => a.Key == "Set-Cookie")!.SelectMany((a) => a.Value)!.Count()},aspnetCookieCount={httpResponseMessage3?.Headers?.Where((a) => a.Key == "Set-Cookie")!.SelectMany((a) => a.Value)!.Count((a) => a?.StartsWith(".AspNet.Client") ?? false)},redirectUrl={httpResponseMessage3?.Headers?.Location?.OriginalString}");
            return new AuthenticateResult
            {
                Result = LoginResult.TechnicalError
            };
        }
        catch (Exception ex)
        {
            App.Log(ex);
            return new AuthenticateResult
            {
                Result = LoginResult.TechnicalError
            };
        }
        finally
        {
            // Runs on every exit, including success and exceptions, so the next attempt starts
            // with a fresh client.
            App.ResetHttpClient();
        }
    }

    /// <summary>
    /// On any false return, both outputs stay null.
    /// </summary>
    private bool TryParseLoginPage(string html, out string formAction, out string csrfToken)
    {
        formAction = null;
        csrfToken = null;
        var htmlDocument = new HtmlDocument();
        htmlDocument.LoadHtml(html);
        // SingleOrDefault throws when the page has more than one form. Authenticate catches that
        // and turns it into TechnicalError.
        var htmlNode = htmlDocument.DocumentNode.Descendants("form").SingleOrDefault();
        if (htmlNode == null)
        {
            App.Log("error form element not found");
            return false;
        }

        var htmlAttribute = htmlNode.Attributes.SingleOrDefault((a) => a.Name == "action");
        if (htmlAttribute == null || !ValidateExpectedFormAction(htmlAttribute.Value))
        {
            App.Log("error invalid form action attribute");
            return false;
        }

        var htmlAttribute2 = htmlNode.Attributes.SingleOrDefault((a) => a.Name == "method");
        // Compared case-sensitively, so a page declaring method="POST" is rejected.
        if (htmlAttribute2 == null || htmlAttribute2.Value != "post")
        {
            App.Log("error invalid form method attribute");
            return false;
        }

        // Exactly one input named __RequestVerificationToken may exist. A second one throws
        // instead of being skipped.
        var htmlNode2 = htmlNode.Descendants("input").SingleOrDefault((a) => a.Attributes.SingleOrDefault((b) => b.Name == "name" && b.Value == "__RequestVerificationToken") != null);
        if (htmlNode2 == null)
        {
            App.Log("error invalid csrf token hidden input");
            return false;
        }

        var htmlAttribute3 = htmlNode2.Attributes.SingleOrDefault((a) => a.Name == "value");
        if (htmlAttribute3 == null || string.IsNullOrWhiteSpace(htmlAttribute3.Value))
        {
            App.Log("error invalid csrf token value");
            return false;
        }

        csrfToken = htmlAttribute3.Value;
        formAction = htmlAttribute.Value;
        return true;
    }

    private bool ValidateExpectedRedirectUri(Uri uri)
    {
        // The scheme and host check runs first and rejects a null uri, so the later checks never
        // see null.
        return ValidateAccountLoginPageSchemeHostPort(uri) && ValidateAccountLoginPath(uri.AbsolutePath) && ValidateAccountLoginQuery(uri.Query);
    }

    private bool ValidateExpectedFormAction(string action)
    {
        if (string.IsNullOrWhiteSpace(action))
        {
            return false;
        }

        // The action must contain exactly one '?': the login path followed by its query.
        var array = action.Split('?');
        if (array.Length != 2)
        {
            return false;
        }

        return ValidateAccountLoginPath(array[0]) && ValidateAccountLoginQuery(array[1]);
    }

    private bool ValidateAccountLoginPageSchemeHostPort(Uri uri)
    {
        var uri2 = new Uri(_authorizationServerUrl + _accountLoginPath);
        return uri != null && string.Equals(uri.Scheme, uri2.Scheme, StringComparison.InvariantCultureIgnoreCase) && string.Equals(uri.Authority, uri2.Authority, StringComparison.InvariantCultureIgnoreCase);
    }

    private bool ValidateAccountLoginPath(string path)
    {
        // The path comparison is case-insensitive, unlike the one in ValidateAuthorizeURL.
        var uri = new Uri(_authorizationServerUrl + _accountLoginPath);
        return string.Equals(path, uri.AbsolutePath, StringComparison.InvariantCultureIgnoreCase);
    }

    private bool ValidateAccountLoginQuery(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return false;
        }

        if (query.StartsWith("?"))
        {
            query = query.Remove(0, 1);
        }

        // The query must be exactly one ReturnUrl=value pair. Any '&'-joined extra parameter
        // changes the '=' count and fails here.
        var array = query.Split('=');
        if (array.Length != 2 || array[0] != "ReturnUrl")
        {
            return false;
        }

        var text = array[1];
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // The value is decoded once before being checked as an authorize URL.
        var url = WebUtility.UrlDecode(text);
        return ValidateAuthorizeURL(url);
    }

    private bool ValidateAuthorizeURL(string url)
    {
        var array = url.Split('?');
        var uri = new Uri(_authorizationServerUrl + _authorizeEndpointPath);
        // Only a path is accepted, compared case-sensitively. An absolute URL with a host fails
        // because its text before '?' is not the bare path.
        if (array.Length != 2 || array[0] != uri.AbsolutePath)
        {
            return false;
        }

        var array2 = array[1].Split('&');
        // Exactly four parameters are allowed. An unknown key still counts toward the four, so one
        // required key is then missing and the result is false.
        if (array2.Length != 4)
        {
            return false;
        }

        var flag = false;
        var flag2 = false;
        var flag3 = false;
        var flag4 = false;
        foreach (var text in array2)
        {
            // A pair without '=' makes array3[1] throw, which Authenticate catches. If a value
            // contains a second '=', only the text up to it is checked.
            var text2 = text.Split('=')[0];
            var array3 = text.Split('=');
            var text3 = array3[1];
            if (string.IsNullOrWhiteSpace(text2) || string.IsNullOrWhiteSpace(text3))
            {
                return false;
            }

            switch (text2)
            {
                case "client_id":
                    Guid result;
                    // A repeated key overwrites its flag, so the last occurrence decides.
                    flag = Guid.TryParse(text3, out result) && result == _clientId;
                    break;
                case "response_type":
                    flag2 = text3 == "token";
                    break;
                case "redirect_uri":
                    // The value is compared still encoded against the encoded configured redirect
                    // URI.
                    flag3 = text3 == WebUtility.UrlEncode(_redirectUri);
                    break;
                case "resource":
                    Guid result2;
                    flag4 = Guid.TryParse(text3, out result2) && result2 == _webSignApiResourceId;
                    break;
                default:
                    break;
            }
        }

        return flag && flag2 && flag3 && flag4;
    }

    private bool TryParseReturnLocationWithToken(Uri? uri, out string jwtToken)
    {
        jwtToken = null;
        var uri2 = new Uri(_redirectUri);
        // Only the scheme and authority are compared with the configured redirect URI. The path
        // and query are not checked.
        if (uri == null || string.IsNullOrEmpty(uri.Fragment) || !string.Equals(uri.Scheme, uri2.Scheme, StringComparison.InvariantCultureIgnoreCase) || !string.Equals(uri.Authority, uri2.Authority, StringComparison.InvariantCultureIgnoreCase))
        {
            return false;
        }

        // Drops the leading '#' that Uri.Fragment includes.
        var array = uri.Fragment.Remove(0, 1).Split('&');
        var flag = false;
        var flag2 = false;
        var flag3 = false;
        string? text = null;
        foreach (var text2 in array)
        {
            var text3 = text2.Split('=')[0];
            var array2 = text2.Split('=');
            var text4 = array2[1];
            if (string.IsNullOrWhiteSpace(text3) || string.IsNullOrWhiteSpace(text4))
            {
                return false;
            }

            switch (text3)
            {
                case "access_token":
                    // The earlier whitespace check already excludes an empty value. If
                    // access_token repeats, the last value is returned.
                    flag = text4 != string.Empty;
                    text = text4;
                    break;
                case "token_type":
                    // Lowercase only, so "Bearer" fails.
                    flag2 = text4 == "bearer";
                    break;
                case "expires_in":
                    if (!string.IsNullOrEmpty(text4))
                    {
                        int result;
                        // expires_in only has to parse as an int. Its value is not used.
                        flag3 = int.TryParse(text4, out result);
                    }

                    break;
                default:
                    break;
            }
        }

        // All three of access_token, token_type and expires_in must be present and valid before
        // the token is handed out.
        if (flag && flag2 && flag3)
        {
            jwtToken = text;
            return true;
        }

        return false;
    }
}
