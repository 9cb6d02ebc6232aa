using System.Text;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Talvetro.Services;

/// <summary>
/// Checks a detached minisign signature (the manifest's <c>minisig</c>) against the public key in
/// the settings. Both signatures of the file are checked: the one over the artifact, and the global
/// one over that signature plus the trusted comment.
/// </summary>
internal static class UpdateSignature
{
    /// <summary>
    /// <paramref name="publicKey"/> is the base64 line of a minisign <c>.pub</c> file, or the whole
    /// file. False for a malformed key or signature, a key id that differs, or a bad signature.
    /// </summary>
    public static bool Verify(string artifactPath, string minisig, string publicKey)
    {
        try
        {
            // Key: "Ed" + 8-byte key id + 32-byte Ed25519 key.
            var key = Convert.FromBase64String(LastLine(publicKey));
            var lines = minisig.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (key.Length != 42 || key[0] != 'E' || key[1] != 'd' || lines.Length < 4
                || !lines[2].StartsWith("trusted comment: ", StringComparison.Ordinal))
                return false;

            // Signature: algorithm ("Ed" signs the file, "ED" its BLAKE2b-512 hash) + key id + 64 bytes.
            var sig = Convert.FromBase64String(lines[1]);
            if (sig.Length != 74 || sig[0] != 'E' || (sig[1] != 'd' && sig[1] != 'D')
                || !sig.AsSpan(2, 8).SequenceEqual(key.AsSpan(2, 8)))
                return false;

            var pk = new Ed25519PublicKeyParameters(key, 10);
            var message = sig[1] == 'D' ? Blake2b512(artifactPath) : File.ReadAllBytes(artifactPath);
            var signature = sig[10..];
            var trusted = Encoding.UTF8.GetBytes(lines[2]["trusted comment: ".Length..]);
            return Ed25519(pk, message, signature)
                && Ed25519(pk, [.. signature, .. trusted], Convert.FromBase64String(lines[3]));
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException)
        {
            return false;
        }
    }

    private static string LastLine(string text) =>
        text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Last(l => !l.StartsWith("untrusted comment:", StringComparison.Ordinal));

    private static bool Ed25519(Ed25519PublicKeyParameters pk, byte[] message, byte[] signature)
    {
        if (signature.Length != 64) return false;
        var signer = new Ed25519Signer();
        signer.Init(false, pk);
        signer.BlockUpdate(message, 0, message.Length);
        return signer.VerifySignature(signature);
    }

    private static byte[] Blake2b512(string path)
    {
        var digest = new Blake2bDigest(512);
        var buffer = new byte[81920];
        using var stream = File.OpenRead(path);
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            digest.BlockUpdate(buffer, 0, read);
        var hash = new byte[64];
        digest.DoFinal(hash, 0);
        return hash;
    }
}
