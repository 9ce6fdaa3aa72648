using System.Collections.Concurrent;
using System.Net.Http.Headers;
using Microsoft.Identity.Client;
using Plant3DDataBridge.Config;

namespace Plant3DDataBridge.DataAccess
{
    /// <summary>
    /// Signs OData and SharePoint sources in: anonymously, as the Windows user (the handler sends
    /// default credentials) or with a Microsoft Entra account (MSAL public client; bearer token per
    /// request). Sessions carry the identity that names the account's local cache.
    /// </summary>
    public sealed class ODataAuthenticationService
    {
        private const string GraphScope = "https://graph.microsoft.com/.default";

        public static ODataAuthenticationService Default { get; } = new ODataAuthenticationService();

        private readonly ConcurrentDictionary<string, IPublicClientApplication> _applications = new(StringComparer.OrdinalIgnoreCase);
        // Raised on each sign-out of an identity, so sessions made before it stop working.
        private readonly ConcurrentDictionary<string, int> _signOutCounts = new(StringComparer.Ordinal);

        /// <summary>Raised with the cache identity of an account that signed out.</summary>
        public event Action<string>? AccountInvalidated;

        private ODataAuthenticationService() { }

        public static void Validate(DataSourceDef definition)
        {
            var settings = definition.ODataAuthentication ?? new ODataAuthenticationSettings();
            if (!Enum.IsDefined(typeof(ODataAuthenticationMode), settings.Mode))
                throw new InvalidOperationException("Choose a supported OData sign-in mode.");
            if (settings.Mode == ODataAuthenticationMode.Entra
                && (string.IsNullOrWhiteSpace(settings.TenantId) || string.IsNullOrWhiteSpace(settings.ClientId)))
                throw new InvalidOperationException("Microsoft Entra sign-in needs the tenant and the application (client) id.");
            if (definition.DataSourceType == DataSourceType.ExcelSharePoint && settings.Mode != ODataAuthenticationMode.Entra)
                throw new InvalidOperationException("SharePoint workbooks are read with a Microsoft Entra sign-in.");
        }

        /// <summary>
        /// A session for the definition. An Entra account without a usable token needs
        /// interactive = true (the sign-in window); otherwise ODataSignInRequiredException.
        /// </summary>
        public async Task<ODataAuthenticationSession> GetSessionAsync(DataSourceDef definition, bool interactive = false, CancellationToken cancellationToken = default)
        {
            Validate(definition);
            var settings = definition.ODataAuthentication ?? new ODataAuthenticationSettings();
            switch (settings.Mode)
            {
                case ODataAuthenticationMode.Windows:
                    {
                        var identity = "windows:" + Environment.UserDomainName + "\\" + Environment.UserName;
                        return new ODataAuthenticationSession(identity,
                            () => new HttpClientHandler { UseDefaultCredentials = true, AllowAutoRedirect = false },
                            (request, refresh, ct) => Task.CompletedTask,
                            EnsureNotSignedOut(identity),
                            Environment.UserDomainName + "\\" + Environment.UserName);
                    }
                case ODataAuthenticationMode.Entra:
                    return await EntraSessionAsync(definition, settings, interactive, cancellationToken).ConfigureAwait(false);
                default:
                    return new ODataAuthenticationSession("anonymous",
                        () => new HttpClientHandler { UseDefaultCredentials = false, AllowAutoRedirect = false },
                        (request, refresh, ct) => Task.CompletedTask);
            }
        }

        /// <summary>Signs the definition's account out and tells every holder of its identity.</summary>
        public async Task SignOutAsync(DataSourceDef definition, CancellationToken cancellationToken = default)
        {
            ODataAuthenticationSession session;
            try { session = await GetSessionAsync(definition, false, cancellationToken).ConfigureAwait(false); }
            catch (ODataSignInRequiredException) { return; }
            var settings = definition.ODataAuthentication ?? new ODataAuthenticationSettings();
            if (settings.Mode == ODataAuthenticationMode.Entra)
            {
                var app = Application(settings);
                foreach (var account in await app.GetAccountsAsync().ConfigureAwait(false))
                    if ("entra:" + account.HomeAccountId?.Identifier == session.CacheIdentity)
                        await app.RemoveAsync(account).ConfigureAwait(false);
            }
            _signOutCounts.AddOrUpdate(session.CacheIdentity, 1, (_, count) => count + 1);
            AccountInvalidated?.Invoke(session.CacheIdentity);
        }

        private async Task<ODataAuthenticationSession> EntraSessionAsync(DataSourceDef definition, ODataAuthenticationSettings settings, bool interactive, CancellationToken cancellationToken)
        {
            var app = Application(settings);
            var scopes = new[] { Scope(definition, settings) };
            var account = (await app.GetAccountsAsync().ConfigureAwait(false)).FirstOrDefault();
            AuthenticationResult result;
            try
            {
                if (account == null) throw new MsalUiRequiredException("no_account", "No signed-in account.");
                result = await app.AcquireTokenSilent(scopes, account).ExecuteAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (MsalUiRequiredException)
            {
                if (!interactive) throw new ODataSignInRequiredException();
                result = await app.AcquireTokenInteractive(scopes).ExecuteAsync(cancellationToken).ConfigureAwait(false);
            }
            var signedIn = result.Account;
            var identity = "entra:" + signedIn.HomeAccountId?.Identifier;
            var ensure = EnsureNotSignedOut(identity);
            return new ODataAuthenticationSession(identity,
                () => new HttpClientHandler { UseDefaultCredentials = false, AllowAutoRedirect = false },
                async (request, forceRefresh, ct) =>
                {
                    ensure();
                    var token = await app.AcquireTokenSilent(scopes, signedIn).WithForceRefresh(forceRefresh).ExecuteAsync(ct).ConfigureAwait(false);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
                },
                ensure,
                signedIn.Username);
        }

        private Action EnsureNotSignedOut(string identity)
        {
            var at = _signOutCounts.TryGetValue(identity, out var count) ? count : 0;
            return () =>
            {
                if ((_signOutCounts.TryGetValue(identity, out var now) ? now : 0) != at)
                    throw new ODataSignInRequiredException();
            };
        }

        private IPublicClientApplication Application(ODataAuthenticationSettings settings)
            => _applications.GetOrAdd(settings.TenantId.Trim() + "|" + settings.ClientId.Trim(), _ =>
                PublicClientApplicationBuilder.Create(settings.ClientId.Trim())
                    .WithAuthority(AzureCloudInstance.AzurePublic, settings.TenantId.Trim())
                    .WithDefaultRedirectUri()
                    .Build());

        private static string Scope(DataSourceDef definition, ODataAuthenticationSettings settings)
        {
            if (!string.IsNullOrWhiteSpace(settings.Scope)) return settings.Scope.Trim();
            if (definition.DataSourceType == DataSourceType.ExcelSharePoint) return GraphScope;
            var root = new Uri(PathResolver.Resolve(definition.ConnectionString));
            return root.GetLeftPart(UriPartial.Authority) + "/.default";
        }
    }
}
