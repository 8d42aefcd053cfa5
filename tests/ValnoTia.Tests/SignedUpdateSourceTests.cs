using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Velopack;
using Xunit;

namespace ValnoTia.Tests;

public sealed class SignedUpdateSourceTests : IDisposable
{
    private const string Name = "Jalbevik.ValnoTia-1.2.3-win-x64-full.nupkg";
    private readonly RSA key = RSA.Create(2048);
    private readonly byte[] package = Encoding.UTF8.GetBytes("ValnoTia signed test package");
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private string PublicKey => key.ToXmlString(false);
    private string Local => Path.Combine(folder, Name);

    [Fact]
    public async Task ASignedReleaseIsFoundDownloadedAndVerified()
    {
        var (source, _, asset) = await OpenAsync();
        List<int> progress = [];
        await source.DownloadReleaseEntry(null, asset, Local, progress.Add);
        await source.VerifyPreparedPackageAsync(asset, Local);

        Assert.Equal("1.2.3", asset.Version.ToString());
        Assert.Equal(package, File.ReadAllBytes(Local));
        Assert.Equal(100, progress.Last());
        source.Dispose();
    }

    [Fact]
    public void ManifestsThatAreNotExactlyAsSignedAreRejected()
    {
        ReleasePayload payload = Payload();
        using var otherKey = RSA.Create(2048);
        var envelope = JsonSerializer.Deserialize<SignedReleaseEnvelope>(Sign(payload))!;
        byte[] changed = JsonSerializer.SerializeToUtf8Bytes(envelope with
        { Payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(payload with { Version = "1.2.4" })) });
        ReleaseFile file = payload.Files[0];

        Assert.Equal("1.2.3", SignedUpdateSource.VerifyManifest(Sign(payload), PublicKey).Version);
        Assert.Throws<CryptographicException>(() => SignedUpdateSource.VerifyManifest(Sign(payload), otherKey.ToXmlString(false)));
        Assert.Throws<CryptographicException>(() => SignedUpdateSource.VerifyManifest(changed, PublicKey));
        Assert.Throws<InvalidDataException>(() => Verify(payload with { Schema = 2 }));
        Assert.Throws<InvalidDataException>(() => Verify(payload with { AppId = "AnotherApp" }));
        foreach (string name in new[] { "../outside.nupkg", "sub\\" + Name, "..", "" })
            Assert.Throws<InvalidDataException>(() => Verify(Payload(file with { FileName = name })));
        Assert.Throws<InvalidDataException>(() => Verify(Payload(file with { Size = 268_435_457 })));
        Assert.Throws<InvalidDataException>(() => Verify(Payload(file, file with { Sha256 = new string('0', 64) })));
        Assert.Throws<InvalidDataException>(() => SignedUpdateSource.VerifyManifest(new byte[512 * 1024 + 1], PublicKey));
    }

    [Fact]
    public async Task SourcesNeedHttpsAndAConfiguredPublisher()
    {
        Assert.Throws<ArgumentException>(() => new SignedUpdateSource(null, PublicKey, new Uri("http://updates.invalid/")));
        using var unconfigured = new SignedUpdateSource(null, null, null);
        await Assert.ThrowsAsync<InvalidOperationException>(() => unconfigured.GetReleaseFeed(null, null, "win-x64"));
    }

    [Fact]
    public async Task BadOrCancelledPackagesAreNeverLeftToInstall()
    {
        var (source, handler, asset) = await OpenAsync();
        await source.DownloadReleaseEntry(null, asset, Local, _ => { });
        File.WriteAllBytes(Local, new byte[package.Length]);
        await Assert.ThrowsAsync<CryptographicException>(() => source.VerifyPreparedPackageAsync(asset, Local));

        foreach (byte[] corrupt in new[] { new byte[package.Length], [.. package, 0] })
        {
            handler.Package = corrupt;
            await Assert.ThrowsAsync<CryptographicException>(() => source.DownloadReleaseEntry(null, asset, Local, _ => { }));
            Assert.False(File.Exists(Local));
        }

        handler.Package = package;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            source.DownloadReleaseEntry(null, asset, Local, _ => { }, new CancellationToken(true)));
        Assert.False(File.Exists(Local));
        source.Dispose();
    }

    private async Task<(SignedUpdateSource, Handler, VelopackAsset)> OpenAsync()
    {
        var handler = new Handler(Sign(Payload()), package);
        var source = new SignedUpdateSource(new HttpClient(handler), PublicKey, new Uri("https://updates.invalid/"));
        VelopackAssetFeed feed = await source.GetReleaseFeed(null, "Jalbevik.ValnoTia", "win-x64");
        return (source, handler, Assert.Single(feed.Assets));
    }

    /// <summary>A signed payload for the package, whose feed asset repeats the signed file unless told otherwise.</summary>
    private ReleasePayload Payload(ReleaseFile? file = null, ReleaseFile? asset = null)
    {
        file ??= new ReleaseFile(Name, package.Length, Convert.ToHexString(SHA256.HashData(package)));
        asset ??= file;
        string releases = JsonSerializer.Serialize(new
        {
            Assets = new[] { new { PackageId = "Jalbevik.ValnoTia", Version = "1.2.3", Type = "Full", asset.FileName, SHA256 = asset.Sha256, asset.Size } }
        });
        return new(1, "Jalbevik.ValnoTia", "1.2.3", "2026-01-01T00:00:00Z", releases, [file]);
    }

    private byte[] Sign(ReleasePayload payload)
    {
        byte[] utf8 = JsonSerializer.SerializeToUtf8Bytes(payload);
        return JsonSerializer.SerializeToUtf8Bytes(new SignedReleaseEnvelope(Convert.ToBase64String(utf8),
            Convert.ToBase64String(key.SignData(utf8, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))));
    }

    private ReleasePayload Verify(ReleasePayload payload) => SignedUpdateSource.VerifyManifest(Sign(payload), PublicKey);

    public void Dispose()
    {
        key.Dispose();
        Directory.Delete(folder, true);
    }

    private sealed class Handler(byte[] manifest, byte[] package) : HttpMessageHandler
    {
        internal byte[] Package { get; set; } = package;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            bool metadata = request.RequestUri!.AbsolutePath.EndsWith("/stable.json", StringComparison.Ordinal);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(metadata ? manifest : Package) });
        }
    }
}
