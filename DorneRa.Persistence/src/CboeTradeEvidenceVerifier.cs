/*
 * Accepts trade evidence only if its URL names a Cboe Europe delayed-data CSV, then downloads that
 * path from the base address with a 2 MiB cap. The bytes must match the evidence SHA256 and
 * contain the raw record as a whole line. Any failure throws InvalidDataException, so callers
 * persist only after the call completes.
 */
namespace DorneRa.Persistence;

using System.Security.Cryptography;
using System.Text;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;

/// <summary>Vérifie l'empreinte d'un CSV Cboe et la présence de l'enregistrement exact avant de persister.
/// Le fichier nommé par la preuve est téléchargé sous l'adresse de base (par défaut https://cdn.cboe.com/).</summary>
public sealed class CboeTradeEvidenceVerifier(HttpClient http, Uri? baseAddress = null) : ITradeEvidenceVerifier
{
  /// <summary>Télécharge le CSV canonique et contrôle ses octets SHA256 et l'enregistrement brut.</summary>
  public async Task VerifyAsync(TradeQualificationEvidence evidence, CancellationToken token)
  {
    if (!Uri.TryCreate(evidence.SourceUrl, UriKind.Absolute, out Uri? source) || source.Scheme != "https" || source.Host != "cdn.cboe.com" || !source.AbsolutePath.StartsWith("/data/europe/equities/delayed_data/", StringComparison.Ordinal) || !source.AbsolutePath.EndsWith(".csv", StringComparison.Ordinal))
      throw new InvalidDataException("Une URL de publication CSV Cboe est requise.");
    // Only the validated path is joined to the base address, so any query or fragment in the
    // evidence URL is dropped.
    source = new Uri(baseAddress ?? new Uri("https://cdn.cboe.com/"), source.AbsolutePath);
    using HttpResponseMessage response = await http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, token);
    response.EnsureSuccessStatusCode();
    // The response's request URI shows where any redirect ended, so this rejects a response served
    // from another host.
    if (response.RequestMessage?.RequestUri?.Host != source.Host)
      throw new InvalidDataException("La source Cboe a changé de domaine.");
    // A missing Content-Length makes this comparison false, so the loop below still enforces the
    // cap.
    if (response.Content.Headers.ContentLength > 2L * 1024 * 1024)
      throw new InvalidDataException("Fichier de preuves trop volumineux.");
    await using Stream input = await response.Content.ReadAsStreamAsync(token);
    byte[] content;
    using (MemoryStream output = new())
    {
      byte[] buffer = new byte[8192];
      int read;
      while ((read = await input.ReadAsync(buffer, token)) > 0)
      {
        if (output.Length + read > 2L * 1024 * 1024)
          throw new InvalidDataException("Fichier de preuves trop volumineux.");
        await output.WriteAsync(buffer.AsMemory(0, read), token);
      }
      content = output.ToArray();
    }
    if (!Convert.ToHexString(SHA256.HashData(content)).Equals(evidence.Sha256, StringComparison.OrdinalIgnoreCase))
      throw new InvalidDataException("L'empreinte du fichier Cboe ne correspond pas à la preuve.");
    // LF and CRLF line endings both match, but the record must equal a whole line, not a
    // substring.
    bool found = Encoding.UTF8.GetString(content).Split('\n').Any(line => line.TrimEnd('\r') == evidence.RawRecord);
    if (!found) throw new InvalidDataException("La publication exacte est absente du fichier Cboe vérifié.");
  }
}
