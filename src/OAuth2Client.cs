/*
 * Signs a user in through an OAuth2 implicit-grant flow by driving the authorization server's
 * browser pages over HTTP, and returns the access token as a JWT. Authenticate requests the
 * authorize endpoint and follows its redirect to the account login page. It then scrapes the
 * form's action and anti-forgery token, posts the username and password, follows the post-login
 * redirect back to the authorize endpoint, and reads the token from the redirect URI fragment. At
 * each hop the private validators check that the redirect or form action targets the configured
 * server's login path and carries an authorize URL with the configured client id, response type,
 * redirect URI and resource. Configuration is read from App.WebsignConfig in the constructor;
 * every unexpected response or exception becomes TechnicalError, and App.ResetHttpClient runs
 * after each attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using HtmlAgilityPack;

namespace Frontend;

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
        // The trailing slash is trimmed because both path constants start with '/', so a base
        // ending in '/' would otherwise produce "//oauth2/authorize" and fail the exact path
        // comparisons below.
        _authorizationServerUrl = App.WebsignConfig.AuthServerUri.OriginalString.TrimEnd('/');
        _clientId = App.WebsignConfig.ClientId;
        _redirectUri = App.WebsignConfig.RedirectUri.OriginalString;
        _webSignApiResourceId = App.WebsignConfig.ApiResourceId;
    }

    public async Task<AuthenticateResult> Authenticate(string user, string pass)
    {
        App.Log("call");
        try
        {
            // The redirect URI is encoded here with WebUtility.UrlEncode, and ValidateAuthorizeURL
            // compares against the same encoded string, so both places must keep using the same
            // encoder.
            var requestUri = new Uri($"{_authorizationServerUrl}{_authorizeEndpointPath}?client_id={_clientId}&response_type=token&redirect_uri={WebUtility.UrlEncode(_redirectUri)}&resource={_webSignApiResourceId}");
            var authorizeRequest = new HttpRequestMessage(HttpMethod.Get, requestUri);
            var authorizeResponse = await App.HttpClient.SendAsync(authorizeRequest, HttpCompletionOption.ResponseContentRead, App.CancellationToken);
            // Only a 302 is accepted, so the HTTP client must hand back redirects instead of
            // following them. Location must be the login page on the configured scheme and
            // authority, with a ReturnUrl that re-states this authorize request.
            if (authorizeResponse == null || authorizeResponse.StatusCode != HttpStatusCode.Found || authorizeResponse.Headers == null || !ValidateExpectedRedirectUri(authorizeResponse.Headers.Location))
            {
                App.Log($"error initiating authorization - httpstatus={authorizeResponse?.StatusCode},url={requestUri},redirect location={authorizeResponse?.Headers?.Location}");
                return new AuthenticateResult
                {
                    Result = LoginResult.TechnicalError
                };
            }

            var loginPageRequest = new HttpRequestMessage(HttpMethod.Get, authorizeResponse.Headers.Location);
            var loginPageResponse = await App.HttpClient.SendAsync(loginPageRequest, HttpCompletionOption.ResponseContentRead, App.CancellationToken);
            if (loginPageResponse == null || loginPageResponse.StatusCode != HttpStatusCode.OK)
            {
                App.Log($"error loading login page - httpstatus={loginPageResponse?.StatusCode},url={authorizeResponse.Headers.Location}");
                return new AuthenticateResult
                {
                    Result = LoginResult.TechnicalError
                };
            }

            var loginPageHtml = await loginPageResponse.Content.ReadAsStringAsync();
            // Yields the form's relative action and the anti-forgery token that the login post
            // must echo back.
            if (!TryParseLoginPage(loginPageHtml, out var formAction, out var csrfToken))
            {
                return new AuthenticateResult
                {
                    Result = LoginResult.TechnicalError
                };
            }

            // The validated form action already begins with the full login path, including any
            // path in the configured server URL, so only scheme, host and port are prefixed.
            var serverAuthority = new Uri(_authorizationServerUrl).GetLeftPart(UriPartial.Authority);
            var loginRequest = new HttpRequestMessage(HttpMethod.Post, new Uri(serverAuthority + formAction))
            {
                Content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("__RequestVerificationToken", csrfToken),

                    new KeyValuePair<string, string>("Username", user),

                    new KeyValuePair<string, string>("Password", pass)
                })
            };
            var loginResponse = await App.HttpClient.SendAsync(loginRequest, HttpCompletionOption.ResponseContentRead, App.CancellationToken);
            // A 200 with no Location means the login page was rendered again instead of
            // redirecting, which is read as rejected credentials.
            if (loginResponse != null && loginResponse.StatusCode == HttpStatusCode.OK && loginResponse.Headers.Location == null)
            {
                App.Log("error invalid credentials");
                return new AuthenticateResult
                {
                    Result = LoginResult.InvalidCredentials
                };
            }

            // Success needs a 302 with exactly one Set-Cookie header holding one value that starts
            // with ".AspNet.Client". Location must also be a relative authorize URL checked by the
            // same rules as the earlier ReturnUrl. A missing Location throws here and ends in the
            // catch.
            if (loginResponse != null && loginResponse.StatusCode == HttpStatusCode.Found && (loginResponse.Headers?.Count((a) => a.Key == "Set-Cookie") ?? 0) == 1 && loginResponse.Headers.First((a) => a.Key == "Set-Cookie").Value.Count() == 1 && loginResponse.Headers.First((a) => a.Key == "Set-Cookie").Value.First()
                .StartsWith(".AspNet.Client") && ValidateAuthorizeURL(loginResponse.Headers.Location.OriginalString))
            {
                // The relative Location gets the authority prefix. The server must answer with
                // another 302 whose Location fragment carries the token.
                var tokenRequest = new HttpRequestMessage(HttpMethod.Get, new Uri(serverAuthority + loginResponse.Headers.Location));
                var tokenResponse = await App.HttpClient.SendAsync(tokenRequest, HttpCompletionOption.ResponseContentRead, App.CancellationToken);
                if (tokenResponse == null || tokenResponse.StatusCode != HttpStatusCode.Found || !TryParseReturnLocationWithToken(tokenResponse.Headers.Location, out var jwtToken))
                {
                    App.Log($"error retrieving jwt token - httpstatus={tokenResponse?.StatusCode}");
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

            // Logs only status, cookie counts and the redirect URL, so the diagnostics show which
            // success condition failed without including the password.
            App.Log($"error invalid response - httpstatus={loginResponse?.StatusCode},setCookieHeaderCount={loginResponse?.Headers?.Count((a) => a.Key == "Set-Cookie")},setCookieHeaderValueCount={loginResponse?.Headers?.Where((a) => a.Key == "Set-Cookie")!.SelectMany((a) => a.Value)!.Count()},aspnetCookieCount={loginResponse?.Headers?.Where((a) => a.Key == "Set-Cookie")!.SelectMany((a) => a.Value)!.Count((a) => a?.StartsWith(".AspNet.Client") ?? false)},redirectUrl={loginResponse?.Headers?.Location?.OriginalString}");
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
            // Runs on every exit, including each early return and the catch path.
            App.ResetHttpClient();
        }
    }

    /// <summary>
    /// Any SingleOrDefault below throws if it finds more than one match, for example two forms or
    /// two action attributes. That exception reaches Authenticate's catch instead of returning
    /// false. The method value must be exactly lowercase "post".
    /// </summary>
    private bool TryParseLoginPage(string html, out string formAction, out string csrfToken)
    {
        formAction = null;
        csrfToken = null;
        var htmlDocument = new HtmlDocument();
        htmlDocument.LoadHtml(html);
        var form = htmlDocument.DocumentNode.Descendants("form").SingleOrDefault();
        if (form == null)
        {
            App.Log("error form element not found");
            return false;
        }

        var actionAttribute = form.Attributes.SingleOrDefault((a) => a.Name == "action");
        if (actionAttribute == null || !ValidateExpectedFormAction(actionAttribute.Value))
        {
            App.Log("error invalid form action attribute");
            return false;
        }

        var methodAttribute = form.Attributes.SingleOrDefault((a) => a.Name == "method");
        if (methodAttribute == null || methodAttribute.Value != "post")
        {
            App.Log("error invalid form method attribute");
            return false;
        }

        // The token input is found by its name attribute; its value attribute is read separately
        // below.
        var csrfInput = form.Descendants("input").SingleOrDefault((a) => a.Attributes.SingleOrDefault((b) => b.Name == "name" && b.Value == "__RequestVerificationToken") != null);
        if (csrfInput == null)
        {
            App.Log("error invalid csrf token hidden input");
            return false;
        }

        var csrfValueAttribute = csrfInput.Attributes.SingleOrDefault((a) => a.Name == "value");
        if (csrfValueAttribute == null || string.IsNullOrWhiteSpace(csrfValueAttribute.Value))
        {
            App.Log("error invalid csrf token value");
            return false;
        }

        csrfToken = csrfValueAttribute.Value;
        formAction = actionAttribute.Value;
        return true;
    }

    private bool ValidateExpectedRedirectUri(Uri uri)
    {
        // uri.Query keeps its leading '?', which ValidateAccountLoginQuery strips.
        return ValidateAccountLoginPageSchemeHostPort(uri) && ValidateAccountLoginPath(uri.AbsolutePath) && ValidateAccountLoginQuery(uri.Query);
    }

    private bool ValidateExpectedFormAction(string action)
    {
        if (string.IsNullOrWhiteSpace(action))
        {
            return false;
        }

        // For an action like "/account/login?ReturnUrl=%2Foauth2%2Fauthorize%3F...", the nested
        // query is percent-encoded, so a valid action splits into exactly two parts.
        var pathAndQuery = action.Split('?');
        if (pathAndQuery.Length != 2)
        {
            return false;
        }

        return ValidateAccountLoginPath(pathAndQuery[0]) && ValidateAccountLoginQuery(pathAndQuery[1]);
    }

    private bool ValidateAccountLoginPageSchemeHostPort(Uri uri)
    {
        var loginPageUri = new Uri(_authorizationServerUrl + _accountLoginPath);
        // Authority includes the port whenever it differs from the scheme's default, so a port
        // mismatch also fails.
        return uri != null && string.Equals(uri.Scheme, loginPageUri.Scheme, StringComparison.InvariantCultureIgnoreCase) && string.Equals(uri.Authority, loginPageUri.Authority, StringComparison.InvariantCultureIgnoreCase);
    }

    private bool ValidateAccountLoginPath(string path)
    {
        var loginPageUri = new Uri(_authorizationServerUrl + _accountLoginPath);
        // Compared case-insensitively against the login path, unlike the authorize path in
        // ValidateAuthorizeURL, which must match exactly.
        return string.Equals(path, loginPageUri.AbsolutePath, StringComparison.InvariantCultureIgnoreCase);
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

        // Splitting happens before decoding, so only one raw '=' is allowed and a second parameter
        // is rejected. For example, "ReturnUrl=%2Foauth2%2Fauthorize%3Fclient_id%3D..." gives two
        // parts, and decoding the second yields "/oauth2/authorize?client_id=...".
        var pair = query.Split('=');
        if (pair.Length != 2 || pair[0] != "ReturnUrl")
        {
            return false;
        }

        var returnUrl = pair[1];
        if (string.IsNullOrWhiteSpace(returnUrl))
        {
            return false;
        }

        var url = WebUtility.UrlDecode(returnUrl);
        return ValidateAuthorizeURL(url);
    }

    private bool ValidateAuthorizeURL(string url)
    {
        // The URL must be a relative path plus query. An absolute URL leaves the scheme and host
        // in the path part and fails the comparison.
        var pathAndQuery = url.Split('?');
        var authorizeUri = new Uri(_authorizationServerUrl + _authorizeEndpointPath);
        if (pathAndQuery.Length != 2 || pathAndQuery[0] != authorizeUri.AbsolutePath)
        {
            return false;
        }

        var parameters = pathAndQuery[1].Split('&');
        // Exactly four parameters are required and unknown keys are ignored. A duplicate or extra
        // key therefore leaves one flag false, e.g. two client_id pairs and no resource returns
        // false.
        if (parameters.Length != 4)
        {
            return false;
        }

        var clientIdValid = false;
        var responseTypeValid = false;
        var redirectUriValid = false;
        var resourceValid = false;
        foreach (var parameter in parameters)
        {
            // A pair without '=' makes the [1] index throw, which Authenticate catches. If a value
            // contains a second '=', only the text up to it is checked.
            var key = parameter.Split('=')[0];
            var value = parameter.Split('=')[1];
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            switch (key)
            {
                case "client_id":
                    clientIdValid = Guid.TryParse(value, out var clientId) && clientId == _clientId;
                    break;
                case "response_type":
                    responseTypeValid = value == "token";
                    break;
                case "redirect_uri":
                    // The value is compared still encoded, so it must arrive encoded once, as
                    // Authenticate wrote it into the original authorize request.
                    redirectUriValid = value == WebUtility.UrlEncode(_redirectUri);
                    break;
                case "resource":
                    resourceValid = Guid.TryParse(value, out var resourceId) && resourceId == _webSignApiResourceId;
                    break;
                default:
                    break;
            }
        }

        return clientIdValid && responseTypeValid && redirectUriValid && resourceValid;
    }

    private bool TryParseReturnLocationWithToken(Uri? uri, out string jwtToken)
    {
        jwtToken = null;
        var redirectUri = new Uri(_redirectUri);
        // Only scheme and authority of the redirect URI are checked, not its path. The token is
        // expected in the fragment, which includes its leading '#'.
        if (uri == null || string.IsNullOrEmpty(uri.Fragment) || !string.Equals(uri.Scheme, redirectUri.Scheme, StringComparison.InvariantCultureIgnoreCase) || !string.Equals(uri.Authority, redirectUri.Authority, StringComparison.InvariantCultureIgnoreCase))
        {
            return false;
        }

        // Remove(0, 1) drops the '#' before the fragment is split into pairs.
        var parameters = uri.Fragment.Remove(0, 1).Split('&');
        var accessTokenValid = false;
        var tokenTypeValid = false;
        var expiresInValid = false;
        string? accessToken = null;
        foreach (var parameter in parameters)
        {
            // As in ValidateAuthorizeURL, a pair without '=' throws here and is handled by
            // Authenticate's catch.
            var key = parameter.Split('=')[0];
            var value = parameter.Split('=')[1];
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            switch (key)
            {
                case "access_token":
                    // The value is already known to be non-blank at this point, so seeing the key
                    // sets the flag; a repeated key keeps the last value.
                    accessTokenValid = value != string.Empty;
                    accessToken = value;
                    break;
                case "token_type":
                    // Only the exact lowercase "bearer" is accepted.
                    tokenTypeValid = value == "bearer";
                    break;
                case "expires_in":
                    if (!string.IsNullOrEmpty(value))
                    {
                        // expires_in must parse as an int, but its value is not kept.
                        expiresInValid = int.TryParse(value, out _);
                    }

                    break;
                default:
                    break;
            }
        }

        // All three keys are required. For example,
        // "#access_token=abc&token_type=bearer&expires_in=3600" returns "abc", while the same
        // fragment without expires_in returns false.
        if (accessTokenValid && tokenTypeValid && expiresInValid)
        {
            jwtToken = accessToken;
            return true;
        }

        return false;
    }
}
