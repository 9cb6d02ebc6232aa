/*
 * Tests DesktopUpdater against a release feed that LocalHttp serves on loopback. Each test calls
 * Updater, which builds a fresh container whose options point at the temp state folder and at the
 * feed's stable.json. It then writes a manifest naming a zipped artifact under the updater's own
 * runtime identifier. Tests call CheckAsync before DownloadAsync and read State afterwards. The
 * cases cover a verified and staged build, a SHA-256 mismatch, an older version, and minisign
 * signatures checked against a configured public key.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Talvetro.Configuration;
using Talvetro.Services;
using Talvetro.Tests.Support;

namespace Talvetro.Tests.Previews;

/// <summary>The desktop updater against a release feed served by the test on 127.0.0.1.</summary>
public sealed class DesktopUpdaterTests : IDisposable
{
    /// <summary>
    /// One zip entry named "Talvetro.Desktop" holding "new build"; the tests hash these bytes for
    /// the manifest and look for the unpacked entry after staging.
    /// </summary>
    private static readonly byte[] Artifact = Zip("Talvetro.Desktop", "new build");

    private readonly TempDir state = new();
    private readonly LocalHttp feed = new();

    /// <summary>
    /// The manifest is written after the updater is resolved because its artifact key is
    /// updater.State.Rid. Each call overwrites "app.zip" and "stable.json", so the latest call
    /// decides what the feed serves.
    /// </summary>
    private IDesktopUpdater Updater(string version, string sha256, string publicKey = "")
    {
        var services = new ServiceCollection();
        services.Configure<TalvetroOptions>(o =>
        {
            o.StateDir = state.Path;
            o.UpdateFeedUrl = feed.Url("stable.json");
            o.UpdatePublicKey = publicKey;
        });
        services.AddHttpClient("desktop-update");
        services.AddSingleton<IDesktopUpdater, DesktopUpdater>();
        var updater = services.BuildServiceProvider().GetRequiredService<IDesktopUpdater>();
        feed.Files["app.zip"] = Artifact;
        // The url and minisig values are relative names, matching the files the feed serves.
        feed.Files["stable.json"] = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version,
            artifacts = new Dictionary<string, object> { [updater.State.Rid] = new { url = "app.zip", sha256, minisig = "app.zip.minisig" } },
        });
        return updater;
    }

    /// <summary>
    /// Lowercase hex of the SHA-256 digest, the form these tests put in the manifest's sha256
    /// field.
    /// </summary>
    private static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    [Fact]
    public async Task A_newer_version_is_found_downloaded_verified_and_staged()
    {
        var updater = Updater("999.0.0", Sha256(Artifact));
        var seen = new List<UpdateStatus>();
        // Every Changed event records the status at that moment, so the list traces the path
        // through the states.
        updater.Changed += () => seen.Add(updater.State.Status);

        await updater.CheckAsync();
        Assert.Equal((UpdateStatus.Available, "999.0.0"), (updater.State.Status, updater.State.LatestVersion));

        await updater.DownloadAsync();
        Assert.Equal((UpdateStatus.Ready, 100, null), (updater.State.Status, updater.State.ProgressPercent, updater.State.Error));
        // Distinct folds repeated events for the same status, for example several progress updates
        // while Downloading, and leaves the order in which each status first appeared.
        Assert.Equal([UpdateStatus.Checking, UpdateStatus.Available, UpdateStatus.Downloading, UpdateStatus.Verifying, UpdateStatus.Ready],
            seen.Distinct());
        // The search is recursive because the zip is unpacked into some folder under StateDir;
        // exactly one file named after the zip entry must exist.
        var staged = Assert.Single(Directory.GetFiles(state.Path, "Talvetro.Desktop", SearchOption.AllDirectories));
        Assert.Equal("new build", File.ReadAllText(staged));
    }

    [Fact]
    public async Task A_wrong_hash_ends_in_the_failed_state_and_leaves_nothing_behind()
    {
        // The hash of bytes 1, 2, 3 cannot match the artifact, so verification has to fail.
        var updater = Updater("999.0.0", Sha256([1, 2, 3]));
        await updater.CheckAsync();
        await updater.DownloadAsync();

        Assert.Equal(UpdateStatus.Failed, updater.State.Status);
        Assert.Contains("SHA-256", updater.State.Error);
        // Nothing at all is left under the state folder after the failure, not even a partial
        // download.
        Assert.Empty(Directory.GetFiles(state.Path, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task An_older_version_is_up_to_date_and_offers_no_download()
    {
        var updater = Updater("0.0.1", Sha256(Artifact));
        await updater.CheckAsync();
        // DownloadAsync is called anyway; the status asserted below shows it stays UpToDate.
        await updater.DownloadAsync();

        Assert.Equal((UpdateStatus.UpToDate, null), (updater.State.Status, updater.State.LatestVersion));
        Assert.NotNull(updater.State.LastChecked);
        // The same release written with another number of parts is not newer either.
        Assert.False(UpdateVersion.IsNewer("1.2.0.0", "1.2"));
    }

    [Fact]
    public async Task With_a_public_key_only_a_matching_minisign_signature_is_accepted()
    {
        // A new Ed25519 key per run, so the signature can only verify against the public key built
        // below.
        var key = new Ed25519PrivateKeyParameters(new SecureRandom());
        var keyId = RandomNumberGenerator.GetBytes(8);
        // The minisign public key format: a comment line, then base64 of the "Ed" algorithm tag,
        // the 8-byte key id and the 32-byte public key.
        var publicKey = "untrusted comment: minisign public key\n"
            + Convert.ToBase64String([.. "Ed"u8, .. keyId, .. key.GeneratePublicKey().GetEncoded()]);
        // The "ED" signature form signs the BLAKE2b-512 digest of the file, not the file itself,
        // so the artifact is hashed first.
        var hash = new byte[64];
        var blake = new Blake2bDigest(512);
        blake.BlockUpdate(Artifact, 0, Artifact.Length);
        blake.DoFinal(hash, 0);
        var signature = Sign(key, hash);
        // Builds a minisig file: a comment line, base64 of "ED", the key id and the signature,
        // then the trusted comment and the global signature.
        string Minisig(string comment, byte[] global) =>
            $"untrusted comment: signature\n{Convert.ToBase64String([.. "ED"u8, .. keyId, .. signature])}\n"
            + $"trusted comment: {comment}\n{Convert.ToBase64String(global)}\n";
        // The global signature covers the file signature followed by the trusted comment text,
        // which binds the comment to the signature.
        var good = Minisig("timestamp:1", Sign(key, [.. signature, .. "timestamp:1"u8]));

        // The second case edits the trusted comment but keeps the old global signature, which then
        // no longer verifies, so the status must be Failed instead of Ready.
        foreach (var (minisig, expected) in new[] { (good, UpdateStatus.Ready), (good.Replace("timestamp:1\n", "timestamp:2\n"), UpdateStatus.Failed) })
        {
            // A new updater per case, so the second case does not start from the first case's
            // Ready state.
            var updater = Updater("999.0.0", Sha256(Artifact), publicKey);
            feed.Files["app.zip.minisig"] = Encoding.UTF8.GetBytes(minisig);
            await updater.CheckAsync();
            await updater.DownloadAsync();
            Assert.Equal(expected, updater.State.Status);
        }
    }

    /// <summary>
    /// Signs a message with Ed25519 through BouncyCastle; it is used both for the file hash and for
    /// the global signature.
    /// </summary>
    private static byte[] Sign(Ed25519PrivateKeyParameters key, byte[] message)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }

    private static byte[] Zip(string name, string text)
    {
        using var buffer = new MemoryStream();
        // leaveOpen keeps the buffer usable after the archive is disposed; disposal has to come
        // before ToArray so the zip's central directory is written.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
            writer.Write(text);
        return buffer.ToArray();
    }

    /// <summary>
    /// Disposes the feed first, then deletes the state folder.
    /// </summary>
    public void Dispose()
    {
        feed.Dispose();
        state.Dispose();
    }
}
