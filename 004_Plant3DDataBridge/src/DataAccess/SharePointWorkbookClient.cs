/*
 * Resolves a SharePoint document URL to a drive item through Microsoft Graph and returns the
 * file's bytes held in memory. DownloadAsync finds the site from the URL's host and an optional
 * sites or teams segment. It pages through that site's drives to find the library whose web URL
 * prefixes the document path, checks the item's metadata, then fetches its content. Every Graph
 * request passes through GraphAsync, which admits only Graph v1.0 URLs and retries once after a
 * 401. JSON replies are capped at 2 MB and content at MaximumWorkbookBytes; content redirects are
 * followed up to five hops, only to allowed hosts, and without the session.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Net.Http.Headers;

namespace Plant3DDataBridge.DataAccess;

/// <summary>Downloads one XLSX from SharePoint Online through Microsoft Graph. No temporary local copy is written.</summary>
internal sealed class SharePointWorkbookClient
{
    /// <summary>
    /// 64 MiB, that is 67,108,864 bytes; this is both the limit for the item's reported size and
    /// the streaming cap for its downloaded body.
    /// </summary>
    internal const int MaximumWorkbookBytes = 64 * 1024 * 1024;
    private readonly HttpClient _client;
    private readonly ODataAuthenticationSession _session;

    internal SharePointWorkbookClient(HttpClient client, ODataAuthenticationSession session) { _client = client; _session = session; }
    internal async Task<byte[]> DownloadAsync(Uri document, CancellationToken ct)
    {
        string[] parts = document.AbsolutePath.Split(['/'], StringSplitOptions.RemoveEmptyEntries);
        string sitePath = parts.Length > 1 && (parts[0].Equals("sites", StringComparison.OrdinalIgnoreCase) || parts[0].Equals("teams", StringComparison.OrdinalIgnoreCase))
            ? "/" + parts[0] + "/" + parts[1] : "";
        string siteUri = $"https://graph.microsoft.com/v1.0/sites/{document.Host}{(sitePath.Length == 0 ? "" : ":" + sitePath)}";
        using JsonDocument site = await JsonAsync(new Uri(siteUri + "?$select=id"), ct).ConfigureAwait(false);
        // The site id is escaped because it is placed inside a URL path segment.
        string siteId = site.RootElement.GetProperty("id").GetString()!;
        string? next = $"https://graph.microsoft.com/v1.0/sites/{Uri.EscapeDataString(siteId)}/drives?$select=id,webUrl";
        // At most 100 pages are read; the loop also ends when a page has no @odata.nextLink.
        for (int page = 0; next != null && page < 100; page++)
        {
            using JsonDocument drives = await JsonAsync(new Uri(next), ct).ConfigureAwait(false);
            foreach (JsonElement drive in drives.RootElement.GetProperty("value").EnumerateArray())
            {
                // Only drives served over https on port 443 from the document's own host are
                // considered; a missing or unparsable webUrl skips the drive.
                if (!Uri.TryCreate(drive.GetProperty("webUrl").GetString(), UriKind.Absolute, out Uri root)
                    || root.Scheme != "https" || root.Host != document.Host || root.Port != 443) continue;
                // Both paths are unescaped so they compare as plain text, and the added trailing
                // slash stops a library named Shared Documents from matching a path under Shared
                // Documents2.
                string rootPath = Uri.UnescapeDataString(root.AbsolutePath).TrimEnd('/') + "/";
                string filePath = Uri.UnescapeDataString(document.AbsolutePath);
                if (!filePath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase)) continue;
                // Each remaining segment is escaped on its own so the slashes survive:
                // /sites/Eng/Shared Documents/Sub/a b.xlsx under the root /sites/Eng/Shared
                // Documents/ becomes Sub/a%20b.xlsx.
                string relativePath = string.Join("/", filePath.Substring(rootPath.Length).Split('/').Select(Uri.EscapeDataString));
                string driveId = Uri.EscapeDataString(drive.GetProperty("id").GetString()!);
                using JsonDocument item = await JsonAsync(new Uri($"https://graph.microsoft.com/v1.0/drives/{driveId}/root:/" + relativePath + "?$select=id,name,size,file"), ct).ConfigureAwait(false);
                // The first matching drive decides the outcome: an item with no file facet, such
                // as a folder, or one above the cap throws instead of trying later drives.
                if (!item.RootElement.TryGetProperty("file", out _) || item.RootElement.GetProperty("size").GetInt64() > MaximumWorkbookBytes)
                    throw new InvalidOperationException("Select an Excel file no larger than 64 MB.");
                string itemId = Uri.EscapeDataString(item.RootElement.GetProperty("id").GetString()!);
                return await ContentAsync(new Uri($"https://graph.microsoft.com/v1.0/drives/{driveId}/items/{itemId}/content"), ct).ConfigureAwait(false);
            }
            // The next link goes back through JsonAsync, so GraphAsync still checks that it is a
            // Graph v1.0 URL.
            next = drives.RootElement.TryGetProperty("@odata.nextLink", out JsonElement link) ? link.GetString() : null;
        }
        // Reached when no drive on any page read contains the document path.
        throw new InvalidOperationException("The document library was not found. Check the full document path and your SharePoint read permissions.");
    }

    private async Task<JsonDocument> JsonAsync(Uri uri, CancellationToken ct)
    {
        using HttpResponseMessage response = await GraphAsync(uri, ct).ConfigureAwait(false);
        // Error statuses become messages before the body is read, and the body is capped at 2 MB
        // before parsing; the caller disposes the returned document.
        CheckStatus(response);
        byte[] content = await ReadBoundedAsync(response, 2 * 1024 * 1024, ct).ConfigureAwait(false);
        return JsonDocument.Parse(content);
    }

    private async Task<HttpResponseMessage> GraphAsync(Uri uri, CancellationToken ct)
    {
        // This check also covers next links taken from response bodies, not just URLs built here.
        if (uri.Scheme != "https" || uri.Host != "graph.microsoft.com" || uri.Port != 443 || !string.IsNullOrEmpty(uri.UserInfo) || !uri.AbsolutePath.StartsWith("/v1.0/", StringComparison.Ordinal))
            throw new InvalidOperationException("SharePoint refused an unexpected Microsoft Graph URL.");
        // At most two sends: a 401 on the first attempt is disposed and the request rebuilt, with
        // ApplyAsync receiving true. Any response to the second attempt, a 401 included, is
        // returned for the caller to dispose.
        for (int attempt = 0; ; attempt++)
        {
            // A fresh request message is built on each attempt because HttpClient will not send
            // the same HttpRequestMessage twice.
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            await _session.ApplyAsync(request, attempt != 0, ct).ConfigureAwait(false);
            HttpResponseMessage response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.Unauthorized || attempt != 0) return response;
            response.Dispose();
        }
    }

    private async Task<byte[]> ContentAsync(Uri uri, CancellationToken ct)
    {
        using HttpResponseMessage response = await GraphAsync(uri, ct).ConfigureAwait(false);
        // A 2xx body is returned directly; 302, 303 and 307 are followed by hand, and any other
        // status throws through CheckStatus.
        if (response.IsSuccessStatusCode) return await ReadBoundedAsync(response, MaximumWorkbookBytes, ct).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.Found && response.StatusCode != HttpStatusCode.RedirectMethod && response.StatusCode != HttpStatusCode.RedirectKeepVerb)
        {
            CheckStatus(response);
            throw new InvalidOperationException("Unexpected download response.");
        }
        Uri? next = response.Headers.Location;
        // Up to five hops; a missing or relative Location fails ValidateDownloadUri. Each hop is
        // sent without calling the session.
        for (int redirect = 0; redirect < 5; redirect++)
        {
            ValidateDownloadUri(next);
            using var request = new HttpRequestMessage(HttpMethod.Get, next);
            using HttpResponseMessage download = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (download.IsSuccessStatusCode) return await ReadBoundedAsync(download, MaximumWorkbookBytes, ct).ConfigureAwait(false);
            if (download.StatusCode != HttpStatusCode.Found && download.StatusCode != HttpStatusCode.RedirectMethod && download.StatusCode != HttpStatusCode.RedirectKeepVerb)
            {
                CheckStatus(download);
                throw new InvalidOperationException("Unexpected download response.");
            }
            next = download.Headers.Location;
        }
        throw new InvalidOperationException("SharePoint returned too many download redirects.");
    }

    internal static void ValidateDownloadUri(Uri? uri)
    {
        // Each suffix starts with a dot, so the host must be a subdomain: files.sharepoint.com
        // passes, while notsharepoint.com and the bare sharepoint.com do not.
        string[] allowed = [".sharepoint.com", ".sharepointonline.com", ".1drv.com", ".onedrive.com"];
        if (uri == null || !uri.IsAbsoluteUri || uri.Scheme != "https" || uri.Port != 443 || !string.IsNullOrEmpty(uri.UserInfo) || !allowed.Any(s => uri.Host.EndsWith(s, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("SharePoint refused an unexpected download location.");
    }

    private static void CheckStatus(HttpResponseMessage response)
    {
        // Every non-2xx status throws, 3xx included: 401, 403 and 404 get specific messages and
        // the rest report the numeric code.
        if (response.IsSuccessStatusCode) return;
        string message = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "Microsoft login expired. Sign in and refresh local data.",
            HttpStatusCode.Forbidden => "SharePoint access denied. Check the account, file access and administrator-approved Graph read permissions.",
            HttpStatusCode.NotFound => "The SharePoint site or workbook was not found. Check whether it was moved or renamed.",
            _ => $"SharePoint request failed (HTTP {(int)response.StatusCode}). Try Refresh local data again."
        };
        throw new InvalidOperationException(message);
    }

    private static async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int limit, CancellationToken ct)
    {
        // The declared Content-Length rejects an oversized body before reading. The running count
        // below still applies when that header is absent or too small.
        if (response.Content.Headers.ContentLength is { } length && length > limit)
            throw new InvalidOperationException("The SharePoint response exceeds the download size limit.");
        using Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var output = new MemoryStream(); byte[] buffer = new byte[81920];
        for (int read; (read = await input.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) != 0;)
        {
            // Exactly limit bytes are accepted and one more throws, so under the 2 MB JSON cap a
            // 2,097,152-byte reply parses and a 2,097,153-byte one does not.
            if (output.Length + read > limit) throw new InvalidOperationException("The SharePoint response exceeds the download size limit.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }
}
