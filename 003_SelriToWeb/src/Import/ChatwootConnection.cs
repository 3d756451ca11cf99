using System;

namespace SelriTo.Web.Import;

/// <summary>
/// The one parse, check and normalisation of a Chatwoot connection: its address, account
/// id and access token. The token is never logged: <see cref="Label"/> and
/// <see cref="ToString"/> show where and which account, never what.
/// </summary>
public sealed class ChatwootConnection
{
    /// <summary>
    /// Real API tokens fit in well under this; an over-long value is rejected before
    /// anything is stored or sent.
    /// </summary>
    public const int MaxTokenLength = 200;

    private ChatwootConnection(Uri baseUri, int accountId, string token)
    {
        BaseUri = baseUri;
        AccountId = accountId;
        ApiToken = token;
    }

    /// <summary>The instance root, path without a trailing slash (for example https://app.chatwoot.com).</summary>
    public Uri BaseUri { get; }

    public int AccountId { get; }
    public string ApiToken { get; }

    /// <summary>Instance and account, lower-cased: addresses differing only in case are one import bookkeeping.</summary>
    private string Where => (BaseUri.Authority + BaseUri.AbsolutePath.TrimEnd('/')).ToLowerInvariant();

    /// <summary>The import bookkeeping's stable key for this Chatwoot account; id links live by it.</summary>
    public string SourceKey => "chatwoot:" + Where + '/' + AccountId;

    /// <summary>Instance and account without the token: the only part safe to show or log.</summary>
    public string Label => Where + ", account " + AccountId;

    public override string ToString() => Label;

    /// <summary>
    /// Checks an admin-entered Chatwoot connection: an http(s) instance address that is safe
    /// to reach (the same SSRF guard as outbound webhooks), a positive account id, and a
    /// token. The address is normalised to the instance root.
    /// </summary>
    public static bool TryCreate(string baseUrl, int accountId, string token, bool allowPrivateTargets,
        out ChatwootConnection? connection, out string? error)
    {
        connection = null;
        // A null address becomes empty and then fails the absolute-URI check with the same message
        // as any other bad input.
        string url = (baseUrl ?? string.Empty).Trim();
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            error = "Enter the Chatwoot address as an http(s) URL, for example https://app.chatwoot.com.";
            return false;
        }
        // Credentials in the address would be sent to the instance and could show up in Label or
        // logs; a query or fragment would be lost when request paths are appended.
        if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
        {
            error = "The Chatwoot address must not contain a user name, password, query or fragment.";
            return false;
        }
        // The guard sees the address without query or fragment, which are already rejected above,
        // so it checks exactly what requests will be built on.
        if (!Util.WebhookTarget.Validate(uri.GetLeftPart(UriPartial.Path), allowPrivateTargets, out string? problem))
        {
            error = "That Chatwoot address cannot be used: it " + problem + ".";
            return false;
        }
        // Zero and negative ids are rejected here, so SourceKey and every request path always
        // carry a positive account.
        if (accountId <= 0)
        {
            error = "Enter the Chatwoot account id (the number after /accounts/ in its address bar).";
            return false;
        }
        string t = token ?? string.Empty;
        // Only printable ASCII from '!' to '~' is accepted, so spaces, control characters and line
        // breaks never reach a request header built from this token.
        if (t.Length == 0 || t.Length > MaxTokenLength || System.Linq.Enumerable.Any(t, c => c < '!' || c > '~'))
        {
            error = "Enter the API access token from the Chatwoot user's Profile settings.";
            return false;
        }
        var root = new UriBuilder(uri) { Path = uri.AbsolutePath.TrimEnd('/') }.Uri;
        connection = new ChatwootConnection(root, accountId, t);
        error = null;
        return true;
    }
}
