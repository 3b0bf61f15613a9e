/*
 * Wraps Velopack's HTTP downloader so release feeds are signature-checked before use. File
 * downloads pass straight through. DownloadBytes fetches any URL whose path ends in .json, then
 * its sibling .sig, and checks both with Signing.Verify against the key given at construction.
 * DownloadString goes through DownloadBytes, so a feed read as text is checked the same way.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Velopack.Sources;

namespace Calbelio.Launcher;

/// <summary>
/// A release feed (.json) is checked against its detached .sig before Velopack reads it.
/// One retry covers a feed and signature that were caught mid-publication.
/// </summary>
public sealed class SignedDownloader : IFileDownloader
{
    private readonly string key;
    private readonly HttpClientFileDownloader inner = new();

    public SignedDownloader(string publicKey) => key = publicKey;

    /// <summary>
    /// The query is ignored, so "releases.json?id=1" counts as a feed.
    /// </summary>
    private static bool IsFeed(string url) =>
        url.Split('?')[0].EndsWith(".json", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// "feed.json?x=1" becomes "feed.json.sig?x=1", keeping the query after the new suffix.
    /// </summary>
    private static string SigUrl(string url)
    {
        int q = url.IndexOf('?');
        return q < 0 ? url + ".sig" : url.Substring(0, q) + ".sig" + url.Substring(q);
    }

    /// <summary>
    /// Files saved to disk pass through unchecked here.
    /// </summary>
    public Task DownloadFile(string url, string targetFile, Action<int>? progress,
        IDictionary<string, string>? headers = null, double timeout = 30,
        CancellationToken cancelToken = default)
        => inner.DownloadFile(url, targetFile, progress, headers, timeout, cancelToken);

    public async Task<byte[]> DownloadBytes(string url, IDictionary<string, string>? headers = null,
        double timeout = 30)
    {
        byte[] data = await inner.DownloadBytes(url, headers, timeout);
        if (IsFeed(url))
        {
            // A first mismatch waits 2 s and refetches the feed, then the loop fetches a fresh
            // signature for it; on a second mismatch Data.Require receives false with the
            // rejection message.
            for (int attempt = 0; ; attempt++)
            {
                byte[] sig = await inner.DownloadBytes(SigUrl(url), headers, timeout);
                // The signature is read as ASCII text and checked against the raw feed bytes.
                string sigText = System.Text.Encoding.ASCII.GetString(sig);
                if (Signing.Verify(data, sigText, key)) break;
                Data.Require(attempt == 0, Lang.L(
                    "Подпись обновления лаунчера не совпала — обновление отклонено.",
                    "The launcher update signature didn't match — update rejected.",
                    "La firma de la actualización no coincide: actualización rechazada."));
                await Task.Delay(2000);
                data = await inner.DownloadBytes(url, headers, timeout);
            }
        }
        return data;
    }

    public async Task<string> DownloadString(string url, IDictionary<string, string>? headers = null,
        double timeout = 30)
    {
        var bytes = await DownloadBytes(url, headers, timeout);
        // The byte-order mark is stripped only after verification, which covered the bytes exactly
        // as downloaded.
        return System.Text.Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
    }
}
