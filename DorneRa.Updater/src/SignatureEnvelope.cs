/*
 * Carries manifest text with its SHA-256 hash, signature, algorithm and key identifier.
 */
namespace DorneRa.Updater;

internal sealed record SignatureEnvelope(
    int SchemaVersion,
    string Algorithm,
    string KeyId,
    string Manifest,
    string ManifestSha256,
    string Signature);
