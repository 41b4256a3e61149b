namespace DorneRa.Updater;

/// <summary>An update was refused because its signature, origin, version or bytes could not be verified.</summary>
public sealed class UpdateSecurityException(string message) : Exception(message);
