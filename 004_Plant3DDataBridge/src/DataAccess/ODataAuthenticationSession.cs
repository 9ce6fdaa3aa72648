/*
 * Bundles the authentication behaviour for OData requests as three delegates: an HTTP handler
 * factory, a callback that applies credentials to each request, and a currency check.
 * CacheIdentity keys the per-account local caches.
 */
using Microsoft.Identity.Client;
using Plant3DDataBridge.Config;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Plant3DDataBridge.DataAccess
{
    public sealed class ODataSignInRequiredException : InvalidOperationException
    {
        /// <summary>
        /// Derives from InvalidOperationException, so callers that catch InvalidOperationException
        /// also catch a missing sign-in.
        /// </summary>
        internal ODataSignInRequiredException()
            : base("OData sign-in is required. Open Data Sources and choose Sign in. Automatic sync will skip this source.") { }
    }

    public sealed class ODataAuthenticationSession
    {
        private readonly Func<HttpClientHandler> _handler;
        private readonly Func<HttpRequestMessage, bool, CancellationToken, Task> _apply;
        private readonly Action _ensureCurrent;

        public string CacheIdentity { get; }
        public string AccountDisplayName { get; }

        internal ODataAuthenticationSession(
            string identity,
            Func<HttpClientHandler> handler,
            Func<HttpRequestMessage, bool, CancellationToken, Task> apply,
            Action ensureCurrent = null,
            string accountDisplayName = "Anonymous")
        {
            CacheIdentity = identity;
            _handler = handler;
            _apply = apply;
            // A null check becomes a no-op, so EnsureCurrent can always be called without a null
            // test.
            _ensureCurrent = ensureCurrent ?? (() => { });
            AccountDisplayName = accountDisplayName;
        }

        public void EnsureCurrent() => _ensureCurrent();
        public HttpClientHandler CreateHttpHandler() => _handler();
        /// <summary>
        /// forceRefresh is passed straight to the supplied delegate, which decides whether cached
        /// credentials may be reused.
        /// </summary>
        public Task ApplyAsync(HttpRequestMessage request, bool forceRefresh, CancellationToken cancellationToken)
            => _apply(request, forceRefresh, cancellationToken);
    }
}
