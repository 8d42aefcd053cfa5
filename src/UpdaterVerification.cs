/*
 * Self-test for the signed update path that reports each outcome through the check callback. It
 * signs a generated manifest with a fresh RSA key and confirms SignedUpdateSource.VerifyManifest
 * accepts it and rejects a wrong key, altered metadata, bad schema, wrong app, escaping filename,
 * oversized package, mismatched hash and oversized input. It then downloads through a local
 * HttpMessageHandler, tampers with the cached and served bytes, and cancels a download. Finally it
 * drives an IdleScreenHost through settings, suspension, session and animation states and checks
 * when CanApplyUpdate holds.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using Velopack;
using Velopack.Locators;

namespace ValnoTia;

/// <summary>
/// Probes custom-source logic through the same Velopack callbacks used for real downloads. The
/// handler is local only; no network request occurs and release files are never changed.
/// </summary>
internal static class UpdaterVerification
{
    internal static async Task RunAsync(string outputDirectory, Action<bool, string> check)
    {
        // Only key signs; otherKey exists to supply a public key that must not verify.
        using var key = RSA.Create(2048);
        using var otherKey = RSA.Create(2048);
        byte[] package = Encoding.UTF8.GetBytes("ValnoTia signed update verification package");
        string hash = Convert.ToHexString(SHA256.HashData(package));
        // The same file name and hash appear both in the embedded feed JSON and in the signed file
        // list, so the two must agree for acceptance.
        string file = "Jalbevik.ValnoTia-9.8.7-win-x64-full.nupkg";
        string releases = JsonSerializer.Serialize(new
        {
            Assets = new[]
            {
                new { PackageId = "Jalbevik.ValnoTia", Version = "9.8.7", Type = "Full", FileName = file,
                      SHA1 = Convert.ToHexString(SHA1.HashData(package)), SHA256 = hash, Size = (long)package.Length }
            }
        });
        ReleasePayload payload = new(1, "Jalbevik.ValnoTia", "9.8.7",
            DateTime.UtcNow.ToString("O"), releases, [new ReleaseFile(file, package.Length, hash)]);
        // Signs the exact UTF-8 JSON of a payload with SHA-256 and PKCS#1 padding and wraps it,
        // Base64-encoded, with the signature in an envelope.
        byte[] Signed(ReleasePayload value)
        {
            byte[] utf8 = JsonSerializer.SerializeToUtf8Bytes(value);
            return JsonSerializer.SerializeToUtf8Bytes(new SignedReleaseEnvelope(
                Convert.ToBase64String(utf8), Convert.ToBase64String(key.SignData(utf8,
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))));
        }
        // Only the listed exception types count as a rejection; any other exception escapes and
        // ends the run, and an action that returns normally reports failure.
        void Rejects(Action action, string message)
        {
            bool rejected = false;
            try { action(); }
            catch (Exception error) when (error is CryptographicException or InvalidDataException
                or JsonException or FormatException or ArgumentException) { rejected = true; }
            check(rejected, message);
        }
        byte[] manifest = Signed(payload);
        string publicKey = key.ToXmlString(false);
        check(SignedUpdateSource.VerifyManifest(manifest, publicKey).Version == "9.8.7",
            "A release signed by the configured publisher is accepted");
        Rejects(() => SignedUpdateSource.VerifyManifest(manifest, otherKey.ToXmlString(false)),
            "Releases from another signing key are rejected");
        // Keeps the original signature while swapping in a payload whose version is 9.8.8, so the
        // signature no longer matches the bytes.
        var envelope = JsonSerializer.Deserialize<SignedReleaseEnvelope>(manifest)!;
        byte[] alteredPayload = JsonSerializer.SerializeToUtf8Bytes(payload with { Version = "9.8.8" });
        byte[] altered = JsonSerializer.SerializeToUtf8Bytes(envelope with { Payload = Convert.ToBase64String(alteredPayload) });
        Rejects(() => SignedUpdateSource.VerifyManifest(altered, publicKey),
            "Changing signed release metadata invalidates the signature");
        Rejects(() => SignedUpdateSource.VerifyManifest(Signed(payload with { Schema = 9 }), publicKey),
            "Unsupported signed manifest schemas are rejected");
        Rejects(() => SignedUpdateSource.VerifyManifest(Signed(payload with { AppId = "AnotherApp" }), publicKey),
            "A signed release for another app is rejected");
        Rejects(() => SignedUpdateSource.VerifyManifest(Signed(payload with
        { Files = [payload.Files[0] with { FileName = "../outside.nupkg" }] }), publicKey),
            "Signed package filenames cannot escape the update folder");
        // 268,435,457 is one byte over 256 MiB (268,435,456).
        Rejects(() => SignedUpdateSource.VerifyManifest(Signed(payload with
        { Files = [payload.Files[0] with { Size = 268_435_457 }] }), publicKey),
            "Signed packages exceeding the download limit are rejected");
        Rejects(() => SignedUpdateSource.VerifyManifest(Signed(payload with
        { Files = [payload.Files[0] with { Sha256 = new string('0', 64) }] }), publicKey),
            "A feed hash that differs from its signed package hash is rejected");
        // 512 * 1024 + 1 zero bytes is one byte over 512 KiB, rejected by size before any JSON
        // parsing.
        Rejects(() => SignedUpdateSource.VerifyManifest(new byte[512 * 1024 + 1], publicKey),
            "Oversized update manifests are rejected before parsing");
        // Dispose only runs if the constructor accepts the http address; a throw counts as the
        // expected rejection.
        Rejects(() => new SignedUpdateSource(null, publicKey, new Uri("http://invalid.test/")).Dispose(),
            "Production update sources require HTTPS");

        // A fresh GUID folder per run keeps leftovers from earlier runs out of the existence
        // checks.
        string folder = Path.Combine(outputDirectory, "updates", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, file);
        var handler = new ReleaseHandler(manifest, package);
        using var http = new HttpClient(handler);
        // The invalid host is never contacted because the HttpClient sends every request to the
        // local handler.
        using var source = new SignedUpdateSource(http, publicKey, new Uri("https://verification.invalid/"));
        var feed = await source.GetReleaseFeed(null, "Jalbevik.ValnoTia", "win-x64", null, null);
        VelopackAsset asset = feed.Assets.Single();
        // The progress callback is ignored; the download must reproduce the original package
        // bytes.
        await source.DownloadReleaseEntry(null, asset, path, _ => { });
        check(File.ReadAllBytes(path).SequenceEqual(package),
            "A signed release downloads through the same source used by the installed updater");
        // A tampered cached package must fail verification and never be treated as installable.
        File.WriteAllBytes(path, Enumerable.Repeat((byte)42, package.Length).ToArray());
        bool corruptCacheRejected = false;
        try { await source.VerifyPreparedPackageAsync(asset, path); }
        catch (CryptographicException) { corruptCacheRejected = true; }
        check(corruptCacheRejected, "Tampered cached update bytes are rejected before installation");
        // The handler now serves bytes of the right length but the wrong content, so only the hash
        // check can catch them.
        handler.Package = Enumerable.Repeat((byte)43, package.Length).ToArray();
        bool corruptDownloadRejected = false;
        try { await source.DownloadReleaseEntry(null, asset, path, _ => { }); }
        catch (CryptographicException) { corruptDownloadRejected = true; }
        check(corruptDownloadRejected && !File.Exists(path),
            "Corrupt downloads are rejected and their incomplete local file is removed");
        handler.Package = package;
        // An already-cancelled token must stop the download and leave no file at path.
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        bool cancellationObserved = false;
        try
        {
            await source.DownloadReleaseEntry(null, asset, path, _ => { }, cancelled.Token);
        }
        catch (OperationCanceledException) { cancellationObserved = true; }
        check(cancellationObserved && !File.Exists(path),
            "Cancelling an update leaves no prepared package to install");
        // Needs a running WPF Application since it passes Application.Current.
        using var host = new IdleScreenHost(System.Windows.Application.Current!,
            new VerificationActivity(), null, null, null, false, false, null, true);
        host.Start(false, false);
        check(host.CanApplyUpdate, "An idle monitor with no animation or controls permits applying an update");
        // Each step reverses the previous state before the next one is tested, so each check
        // isolates one blocker.
        host.OpenSettings();
        check(!host.CanApplyUpdate, "An open Settings window postpones applying an update");
        host.SettingsWindow!.CloseWithoutExit();
        check(host.CanApplyUpdate, "Closing Settings makes a waiting monitor eligible for an update");
        host.SetSuspended(true);
        check(!host.CanApplyUpdate, "Suspension prevents applying an update");
        host.SetSuspended(false);
        host.SetSessionAvailable(false);
        check(!host.CanApplyUpdate, "A locked or disconnected session prevents applying an update");
        host.SetSessionAvailable(true);
        host.ShowNow();
        check(!host.CanApplyUpdate, "An active full-screen animation prevents applying an update");
        host.Session!.CloseSession();
        check(host.CanApplyUpdate, "Dismissing the animation permits an update without changing its dismissal rules");
    }

    /// <summary>
    /// Answers every request locally: a path ending in stable.json gets the signed manifest,
    /// anything else gets the current package bytes.
    /// </summary>
    private sealed class ReleaseHandler(byte[] manifest, byte[] package) : HttpMessageHandler
    {
        /// <summary>
        /// Settable so the test can serve corrupt bytes and then restore the original package.
        /// </summary>
        internal byte[] Package { get; set; } = package;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            bool metadata = request.RequestUri!.AbsolutePath.EndsWith("stable.json", StringComparison.Ordinal);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(metadata ? manifest : Package)
            });
        }
    }

    /// <summary>
    /// Reports no mouse movement and only changes its last-activity tick when ResetIdle is called,
    /// so idle state depends solely on the host.
    /// </summary>
    private sealed class VerificationActivity : IUserActivity
    {
        public long LastActivityTick { get; private set; } = Environment.TickCount64;
        public long MouseTravel => 0;
        public MouseMotion Motion => default;
        public void Start() { }
        public void ResetIdle() => LastActivityTick = Environment.TickCount64;
        public void Dispose() { }
    }

}
