/*
 * Offers releases to Velopack only after checking a signed manifest, stable.json, fetched from an
 * HTTPS feed. GetReleaseFeed downloads and verifies it, stores its signed file list in files, and
 * returns the feed text it carries. DownloadReleaseEntry and VerifyPreparedPackageAsync then check
 * each package against that stored list by size and SHA256. A download made before any successful
 * GetReleaseFeed finds no list and throws.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace ValnoTia;

/// <summary>A package named by the signed manifest, with its exact size and SHA256 (hex).</summary>
internal sealed record ReleaseFile(string FileName, long Size, string Sha256);

/// <summary>The signed release description; Releases is the text of a Velopack release feed.</summary>
internal sealed record ReleasePayload(int Schema, string AppId, string Version, string Published, string Releases, ReleaseFile[] Files);

/// <summary>The published stable.json: the payload's UTF-8 JSON and its RSA PKCS#1 SHA-256 signature, both base64.</summary>
internal sealed record SignedReleaseEnvelope(string Payload, string Signature);

/// <summary>
/// Velopack update source that only offers releases signed by the publisher's key and only keeps
/// downloads whose size and SHA256 match the signed manifest.
/// </summary>
internal sealed class SignedUpdateSource : IUpdateSource, IDisposable
{
    /// <summary>
    /// The 512 KiB manifest cap is enforced while buffering the response and again in
    /// VerifyManifest.
    /// </summary>
    private const int ManifestLimit = 512 * 1024;
    private const long PackageLimit = 256L * 1024 * 1024;
    private const string AppId = "Jalbevik.ValnoTia";
    private readonly HttpClient http;
    private readonly bool ownsHttp;
    private readonly string? publicKeyXml;
    private readonly Uri? feed;
    /// <summary>
    /// Replaced as a whole by each verified manifest, never merged, so files named only by an
    /// earlier manifest are forgotten.
    /// </summary>
    private Dictionary<string, ReleaseFile> files = new();

    /// <summary>Null arguments mean a private HttpClient and the publisher key and feed set by the build.</summary>
    internal SignedUpdateSource(HttpClient? http, string? publicKeyXml, Uri? feed)
    {
        // A passed feed wins over the build setting, and whichever is used must be HTTPS. With
        // neither, the source is still built, but GetReleaseFeed refuses to run.
        string? configuredFeed = Configured("UpdateFeed");
        this.feed = feed ?? (configuredFeed is null ? null : new Uri(configuredFeed));
        if (this.feed is not null && this.feed.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("Production update sources require HTTPS", nameof(feed));
        this.publicKeyXml = publicKeyXml ?? Configured("UpdatePublicKey");
        // Dispose releases only a client created here; a passed client remains the caller's to
        // dispose.
        ownsHttp = http is null;
        this.http = http ?? new HttpClient();
    }

    /// <summary>
    /// Takes the first assembly metadata attribute with a matching key and a non-blank value, or
    /// null when there is none.
    /// </summary>
    private static string? Configured(string key) => typeof(SignedUpdateSource).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == key && !string.IsNullOrWhiteSpace(a.Value))?.Value;

    /// <summary>Checks the manifest's signature and contents and returns its payload, or throws.</summary>
    internal static ReleasePayload VerifyManifest(byte[] manifest, string publicKeyXml)
    {
        if (manifest.Length > ManifestLimit) throw new InvalidDataException("The update manifest is too large");
        var envelope = JsonSerializer.Deserialize<SignedReleaseEnvelope>(manifest)
            ?? throw new InvalidDataException("The update manifest is empty");
        byte[] payloadBytes = Convert.FromBase64String(envelope.Payload);
        byte[] signature = Convert.FromBase64String(envelope.Signature);
        using (var rsa = RSA.Create())
        {
            rsa.FromXmlString(publicKeyXml);
            // The signature is checked over the exact decoded payload bytes before they are
            // parsed, so unsigned content is never deserialized.
            if (!rsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new CryptographicException("The update manifest is not signed by the publisher");
        }
        var payload = JsonSerializer.Deserialize<ReleasePayload>(payloadBytes)
            ?? throw new InvalidDataException("The update manifest has no payload");
        if (payload.Schema != 1) throw new InvalidDataException($"Unsupported update manifest schema {payload.Schema}");
        if (payload.AppId != AppId) throw new InvalidDataException($"The update manifest is for {payload.AppId}");
        foreach (ReleaseFile file in payload.Files)
        {
            // A signed name becomes a local file name, so it must not reach outside the update folder.
            string name = file.FileName;
            // Path.GetFileName keeps only the last segment, so a name with a directory part
            // differs from it. The explicit slash check also rejects separators the current
            // platform would not split on.
            if (string.IsNullOrEmpty(name) || Path.GetFileName(name) != name || name.IndexOfAny(['/', '\\']) >= 0 || name is "." or "..")
                throw new InvalidDataException($"Invalid signed file name {name}");
            if (file.Size is < 0 or > PackageLimit) throw new InvalidDataException($"Signed file {name} exceeds the download limit");
        }
        // ToDictionary throws ArgumentException when the manifest lists a file name twice.
        var signed = payload.Files.ToDictionary(f => f.FileName);
        foreach (VelopackAsset asset in VelopackAssetFeed.FromJson(payload.Releases).Assets)
        {
            // Every feed asset needs a signed file with the same size and hash, compared ignoring
            // case. Signed files that the feed does not mention are allowed.
            if (!signed.TryGetValue(asset.FileName, out ReleaseFile? file) || file.Size != asset.Size
                || !string.Equals(file.Sha256, asset.SHA256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Feed asset {asset.FileName} does not match its signed file");
        }
        return payload;
    }

    public async Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger? logger, string? appId, string channel,
        Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
    {
        if (feed is null || publicKeyXml is null)
            throw new InvalidOperationException("This build has no update feed or publisher key configured");
        // Resolving stable.json against the feed replaces the feed's last path segment unless the
        // feed ends with a slash.
        using var response = await http.GetAsync(new Uri(feed, "stable.json"), HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // Buffering with a limit makes an oversized manifest fail before it is read whole.
        await response.Content.LoadIntoBufferAsync(ManifestLimit);
        ReleasePayload payload = VerifyManifest(await response.Content.ReadAsByteArrayAsync(), publicKeyXml);
        files = payload.Files.ToDictionary(f => f.FileName);
        return VelopackAssetFeed.FromJson(payload.Releases);
    }

    public async Task DownloadReleaseEntry(IVelopackLogger? logger, VelopackAsset releaseEntry, string localFile,
        Action<int> progress, CancellationToken cancelToken = default)
    {
        // The lookup happens before any request, so an asset missing from the last verified
        // manifest is never fetched.
        ReleaseFile signed = Signed(releaseEntry);
        try
        {
            using var response = await http.GetAsync(new Uri(feed!, Uri.EscapeDataString(signed.FileName)),
                HttpCompletionOption.ResponseHeadersRead, cancelToken);
            response.EnsureSuccessStatusCode();
            await using var body = await response.Content.ReadAsStreamAsync(cancelToken);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using var file = new FileStream(localFile, FileMode.Create, FileAccess.Write, FileShare.None);
            byte[] buffer = new byte[81920];
            long total = 0;
            // For a signed size of 200,000 bytes, a first read of 81,920 bytes reports 40 percent.
            // Reading stops once the total passes the signed size, and the check after the loop
            // then throws.
            for (int read; (read = await body.ReadAsync(buffer, cancelToken)) > 0;)
            {
                total += read;
                if (total > signed.Size) break;
                hash.AppendData(buffer, 0, read);
                await file.WriteAsync(buffer.AsMemory(0, read), cancelToken);
                // Math.Max keeps a signed size of zero from dividing by zero.
                progress((int)(total * 100 / Math.Max(signed.Size, 1)));
            }
            // A short body leaves total below the signed size and fails here, just as a hash
            // mismatch does.
            if (total != signed.Size || !Matches(hash.GetHashAndReset(), signed))
                throw new CryptographicException($"Downloaded {signed.FileName} does not match its signed size and SHA256");
        }
        catch
        {
            // Never leave a partial or unverified package where it could be installed.
            if (File.Exists(localFile)) File.Delete(localFile);
            throw;
        }
    }

    /// <summary>Hashes a prepared package again and throws unless it still matches its signed file.</summary>
    internal async Task VerifyPreparedPackageAsync(VelopackAsset asset, string path, CancellationToken token = default)
    {
        ReleaseFile signed = Signed(asset);
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        // The whole file is hashed again from disk, so a package changed after it was downloaded
        // fails this check.
        if (stream.Length != signed.Size || !Matches(await SHA256.HashDataAsync(stream, token), signed))
            throw new CryptographicException($"Prepared {signed.FileName} no longer matches its signed SHA256");
    }

    private ReleaseFile Signed(VelopackAsset asset) => files.TryGetValue(asset.FileName, out ReleaseFile? file)
        ? file : throw new CryptographicException($"No signed file is known for {asset.FileName}");

    /// <summary>
    /// Convert.ToHexString produces uppercase hex, so the comparison ignores case to accept
    /// lowercase signed hashes.
    /// </summary>
    private static bool Matches(byte[] hash, ReleaseFile file) =>
        Convert.ToHexString(hash).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);

    public void Dispose()
    {
        if (ownsHttp) http.Dispose();
    }
}
