using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace PelmeRen.Core.Updates;

/// <summary>
/// Public half of the keypair that signs releases.
/// </summary>
public static class ReleasePublicKeys
{
    /// <summary>
    /// SubjectPublicKeyInfo DER blobs. Verify tries each one in turn, so more keys can be listed at
    /// the same time for rotation.
    /// </summary>
    public static IReadOnlyList<byte[]> All { get; } = new List<byte[]>
    {
        Convert.FromBase64String("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEIIyJod" +
                                 "DJPsMdpNg8sKAPJiqhJnXGgrh/mnpJ/QXiD9duNQR82X+4sNztF+" +
                                 "ehMHB/2nQ+HHnzOQ/h7LoYh0X8Bw=="),
    };
}

/// <summary>
/// The signed text is a fixed prefix plus newline-separated fields. The hash is lowercased first,
/// so a signature matches whatever case the manifest's hex uses.
/// </summary>
public static class ReleaseSigning
{
    /// <summary>Fields covered by the signature; anything added to the release
    /// manifest must be folded in here or it can be tampered with mid-flight.</summary>
    public static string SignedText(string version, string channel, string sha256) =>
        $"pelmeren-release-v1\n{version}\n{channel}\n{sha256.ToLowerInvariant()}";

    public static bool Verify(string version, string channel, string sha256,
                              string? signatureBase64, IEnumerable<byte[]> keys)
    {
        if (string.IsNullOrWhiteSpace(signatureBase64)) return false;
        byte[] sig;
        try { sig = Convert.FromBase64String(signatureBase64); }
        catch (FormatException) { return false; }
        // IEEE P1363 format is r||s with fixed width. For P-256 that is 32+32 bytes, so any other
        // length is rejected before any key is tried.
        if (sig.Length != 64) return false;
        byte[] data = System.Text.Encoding.UTF8.GetBytes(SignedText(version, channel, sha256));
        // An empty key list always fails. A key that cannot be imported is skipped and does not
        // abort the check.
        foreach (byte[] key in keys)
        {
            try
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(key, out _);
                if (ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    return true;
            }
            catch (CryptographicException) { /* malformed key; try the next one */ }
        }
        return false;
    }
}

public sealed record ReleaseInfo(
    string Version,
    string Channel,
    string Url,
    string Sha256,
    string? Notes,
    string? PublishedAt,
    string? MinSupported,
    string? Signature = null);  // base64 ECDSA over the signed release text

/// <summary>
/// Failed with a Release still set counts as HasUpdate, so the offer remains after a failed
/// download.
/// </summary>
public enum UpdateState
{
    Idle,              // never checked (or disabled)
    Checking,          // a manifest fetch is in flight
    UpToDate,          // manifest newer-or-equal to this build
    UpdateAvailable,   // newer manifest; not yet downloaded
    Downloading,       // package fetch
    Ready,             // downloaded
    Failed,            // last check or download failed; Error carries the reason
}
