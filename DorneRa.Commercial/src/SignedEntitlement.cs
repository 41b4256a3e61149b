namespace DorneRa.Commercial;

/// <summary>
/// An entitlement as the licence server signs it: a compact JWS (RS256) of three base64url parts,
/// a header naming the key id, the JSON claims and the signature. Only
/// <see cref="EntitlementVerifier"/> turns it into an <see cref="DorneRa.Application.Commercial.EntitlementSnapshot"/>.
/// </summary>
public sealed record SignedEntitlement(string Jws);
