/*
 * Reads one legacy table family from a GZip-compressed XML export into a dataset whose rows are
 * dictionaries from field name to unchanged text, with hard limits on file size, decompressed
 * size, row count and value length. ReadAsync loads the whole file into memory, and ReadBytesAsync
 * decompresses it through VerifiedGzipStream, which counts bytes and computes CRC-32 as the
 * XmlReader pulls data. Once the document has been read to its end, the count and CRC are compared
 * with the GZip trailer. Formats supplies each family's root element, row element and typed
 * columns. Unknown fields are collected as extras, and numeric fields are parsed only to check
 * them.
 */
namespace DorneRa.Persistence;

using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

/// <summary>Bounded local reader for compressed legacy XML.zip tables. Text stays text; no broker action.</summary>
public static class LegacyExchangeReader
{
    /// <summary>
    /// MaximumValueCharacters also serves as the file buffer and read chunk size, and
    /// MaximumXmlCharacters caps both the XmlReader's document characters and the decompressed byte
    /// count.
    /// </summary>
    public const int MaximumCompressedBytes = 64 * 1024 * 1024;
    public const int MaximumXmlCharacters = 128 * 1024 * 1024;
    public const int MaximumRows = 100000;
    public const int MaximumValueCharacters = 64 * 1024;
    /// <summary>
    /// Format looks families up with Single, so each family must appear exactly once here; a
    /// duplicate or a missing entry makes Format throw.
    /// </summary>
    public static IReadOnlyList<LegacyExchangeFormat> Formats { get; } = Array.AsReadOnly<LegacyExchangeFormat>(
    [
        new(LegacyExchangeFamily.Daily, "ArrayOfDaily", "Daily", Array.AsReadOnly<LegacyExchangeColumn>([
            T("date"), T("stock"), N("ouverture"), N("cloture"), N("bas"), N("haut"), I("volume"), N("perf")]),
            "Daily OHLC, volume and performance. Dates are kept as exported; no instrument identity or session time is inferred."),
        new(LegacyExchangeFamily.Contracts, "ArrayOfContractsDB", "ContractsDB", Array.AsReadOnly<LegacyExchangeColumn>([
            T("stock"), T("symbol"), T("type"), I("tws_id"), T("expiry"), T("multiplier"), T("exchange"), T("currency"), T("category"), T("industry"), T("activity"), T("subactivity"), N("tick"), T("selected")]),
            "Contract definitions and their legacy selection. Reading or importing a copy does not subscribe instruments."),
        new(LegacyExchangeFamily.Parameters, "ArrayOfParametres", "Parametres", Array.AsReadOnly<LegacyExchangeColumn>([T("parameter"), T("value")]), "Original parameter names and values. Importing a copy does not apply settings to this desk."),
        new(LegacyExchangeFamily.Accounts, "ArrayOfAccounts_Class", "Accounts_Class", Array.AsReadOnly<LegacyExchangeColumn>([T("datetime"), T("account"), N("netvalue"), N("freecash"), N("buyingpower"), N("leverage"), N("realised"), N("unrealised")]), "Historical account values. The source format has no currency or time zone; these values are not current broker balances."),
        new(LegacyExchangeFamily.Trades, "ArrayOfTrades_Class", "Trades_Class", Array.AsReadOnly<LegacyExchangeColumn>([T("id_trade"), T("type"), T("symbol"), T("currency"), T("order_action"), N("price_entry"), N("price_exit"), I("quantity"), T("datetime_entry"), T("datetime_exit"), I("timeintrade"), N("pl_brute"), N("pl_nette"), N("commission"), T("strategy")]), "Historical completed trades. Exported times use a twelve-hour clock without time zone. They are kept as text and do not become broker fills or orders.")
    ]);
    /// <summary>
    /// Shorthands for the column kinds; only Number and Integer columns are parsed during reading.
    /// </summary>
    private static LegacyExchangeColumn T(string name) => new(name, LegacyExchangeValueKind.Text);
    private static LegacyExchangeColumn N(string name) => new(name, LegacyExchangeValueKind.Number);
    private static LegacyExchangeColumn I(string name) => new(name, LegacyExchangeValueKind.Integer);
    public static LegacyExchangeFormat Format(LegacyExchangeFamily family) => Formats.Single(format => format.Family == family);
    public static async Task<LegacyExchangeDataset> ReadAsync(string path, LegacyExchangeFamily family,
        CancellationToken token = default)
    {
        // The normalized full path is what the returned dataset records.
        token.ThrowIfCancellationRequested(); path = Path.GetFullPath(path);
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            MaximumValueCharacters, FileOptions.Asynchronous);
        // The length seen at open is a quick rejection, and the loop below checks again against
        // the bytes actually read, since the two need not agree.
        if (input.Length > MaximumCompressedBytes) throw new InvalidDataException("The legacy file exceeds 64 MiB.");
        using var bytes = new MemoryStream(); var buffer = new byte[MaximumValueCharacters]; int read;
        while ((read = await input.ReadAsync(buffer, token)) > 0)
        {
            if (bytes.Length + read > MaximumCompressedBytes) throw new InvalidDataException("The legacy file exceeds 64 MiB.");
            await bytes.WriteAsync(buffer.AsMemory(0, read), token);
        }
        // The complete byte array is kept because the GZip trailer is read from its last 8 bytes
        // after parsing and the dataset stores the raw bytes.
        return await ReadBytesAsync(path, bytes.ToArray(), family, token);
    }
    /// <summary>
    /// The 18-byte minimum is the 10-byte GZip header plus the 8-byte trailer, and 0x1f 0x8b is the
    /// GZip magic number.
    /// </summary>
    private static async Task<LegacyExchangeDataset> ReadBytesAsync(string path, byte[] bytes,
        LegacyExchangeFamily family, CancellationToken token)
    {
        // GZip stores (CRC-32, size mod 2^32) as the final 8 bytes.
        if (bytes.Length < 18 || bytes[0] != 0x1f || bytes[1] != 0x8b)
            throw new InvalidDataException("Choose a legacy XML.zip file (GZip-compressed XML).");
        var format = Format(family);
        using var source = new MemoryStream(bytes, writable: false);
        using var gzip = new GZipStream(source, CompressionMode.Decompress);
        // Every decompressed byte the XmlReader consumes passes through this wrapper, so its Crc
        // and Count reflect exactly what was parsed.
        using var verified = new VerifiedGzipStream(gzip, token);
        // DTDs are prohibited, no resolver is set and entity expansion is capped at zero
        // characters, so only the document's own text is read.
        using var reader = XmlReader.Create(verified, new()
        {
            Async = true, DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
            IgnoreComments = true, IgnoreProcessingInstructions = true,
            MaxCharactersInDocument = MaximumXmlCharacters, MaxCharactersFromEntities = 0
        });
        // extras is shared across all rows and holds each unknown field name once; more than 64
        // distinct names throws.
        List<IReadOnlyDictionary<string, string?>> rows = []; HashSet<string> extras = new(StringComparer.Ordinal);
        // XmlConvert accepts INF, -INF and NaN, so non-finite numbers are counted here rather than
        // rejected.
        int nonFinite = 0;
        if (await reader.MoveToContentAsync() != XmlNodeType.Element || reader.LocalName != format.Root || reader.NamespaceURI.Length != 0)
            throw new InvalidDataException($"This file is not a {family} export. Expected {format.Root}.");
        // IsEmptyElement must be captured before ReadAsync moves past the root; an empty root such
        // as <ArrayOfDaily/> yields zero rows.
        RequireAttributes(reader, allowNil: false); bool empty = reader.IsEmptyElement; await reader.ReadAsync();
        if (!empty)
        {
            // The loop stops at the first non-element content node, which must be the root's end
            // tag (checked after the loop).
            while (await reader.MoveToContentAsync() == XmlNodeType.Element)
            {
                // The limit is checked before a row is read, so exactly 100000 rows are accepted
                // and the 100001st throws.
                token.ThrowIfCancellationRequested(); if (reader.LocalName != format.Row || reader.NamespaceURI.Length != 0 || rows.Count >= MaximumRows) throw new InvalidDataException("Unexpected legacy row type or row limit exceeded.");
                // Rows may carry only namespace declarations, and ReadFromAsync consumes the whole
                // row element and leaves the reader at the next node.
                RequireAttributes(reader, allowNil: false); XElement row = (XElement)await XNode.ReadFromAsync(reader, token);
                Dictionary<string, string?> values = new(StringComparer.Ordinal);
                foreach (XElement field in row.Elements())
                {
                    // Each field must be a leaf element with no namespace and a name of at most
                    // 128 characters, carrying only namespace declarations or xsi:nil.
                    if (field.Name.NamespaceName.Length != 0 || field.HasElements || field.Name.LocalName.Length > 128 || field.Attributes().Any(a => !a.IsNamespaceDeclaration && a.Name != XName.Get("nil", "http://www.w3.org/2001/XMLSchema-instance"))) throw new InvalidDataException("Unexpected legacy field structure.");
                    var nil = field.Attribute(XName.Get("nil", "http://www.w3.org/2001/XMLSchema-instance"));
                    if (nil is not null && nil.Value is not ("true" or "false" or "1" or "0")) throw new InvalidDataException("Invalid nil attribute.");
                    // Only nil values of true or 1 produce null; false or 0 keep the element's
                    // text.
                    string? value = nil?.Value is "true" or "1" ? null : field.Value;
                    // A field marked nil that still has content, such as <volume
                    // xsi:nil="true">5</volume>, is rejected. TryAdd runs before the column
                    // lookup, so duplicate names throw whether or not the field is a known column.
                    if (value?.Length > MaximumValueCharacters || value == null && field.Value.Length > 0 || !values.TryAdd(field.Name.LocalName, value)) throw new InvalidDataException("Duplicate, oversized or invalid legacy field.");
                    // Column names match ordinally and case-sensitively, so <Volume> would be
                    // treated as an extra rather than as volume.
                    var column = format.Columns.FirstOrDefault(column => column.Name == field.Name.LocalName);
                    if (column is null) { extras.Add(field.Name.LocalName); if (extras.Count > 64) throw new InvalidDataException("Too many additional legacy fields."); continue; }
                    // Text columns are stored as they are, including null for nil.
                    if (column.Kind == LegacyExchangeValueKind.Text) continue;
                    if (value is null) throw new InvalidDataException("A numeric legacy field cannot be nil.");
                    try
                    {
                        // The parsed value is discarded, and the stored value stays the original
                        // string. Integer fields must fit in Int32, so 2147483648 throws.
                        if (column.Kind == LegacyExchangeValueKind.Integer) XmlConvert.ToInt32(value);
                        else if (!double.IsFinite(XmlConvert.ToDouble(value))) nonFinite++;
                    }
                    catch (Exception ex) when (ex is FormatException or OverflowException)
                    {
                        throw new InvalidDataException($"Invalid numeric legacy field: {column.Name}", ex);
                    }
                }
                // Whitespace between fields is allowed, but any other text directly inside a row
                // is rejected.
                if (row.Nodes().OfType<XText>().Any(text => !string.IsNullOrWhiteSpace(text.Value))) throw new InvalidDataException("Unexpected text in a legacy row.");
                rows.Add(new ReadOnlyDictionary<string, string?>(values));
            }
            if (reader.NodeType != XmlNodeType.EndElement || reader.LocalName != format.Root) throw new InvalidDataException("Incomplete legacy XML document.");
            await reader.ReadAsync();
        }
        // Reaching None means the XmlReader has drained the decompressed stream, so Crc and Count
        // below cover the whole payload.
        if (await reader.MoveToContentAsync() != XmlNodeType.None) throw new InvalidDataException("Additional content after the legacy XML document.");
        // The trailer stores size modulo 2^32, but the 128 MiB cap keeps Count well below that, so
        // this is a direct comparison.
        if (BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(bytes.Length - 8, 4)) != verified.Crc
            || BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(bytes.Length - 4, 4)) != verified.Count)
            throw new InvalidDataException("Incomplete or invalid legacy GZip checksum.");
        return new(path, bytes, format, rows, extras, nonFinite);
    }
    /// <summary>
    /// A read-only pass-through that enforces the decompressed size cap and keeps a running CRC-32
    /// of every byte read.
    /// </summary>
    private sealed class VerifiedGzipStream(Stream input, CancellationToken cancellation) : Stream
    {
        /// <summary>
        /// A standard reflected CRC-32 table (polynomial 0xEDB88320, as GZip uses), built with one
        /// entry per byte value.
        /// </summary>
        private static readonly uint[] Table = Enumerable.Range(0, 256).Select(value =>
        {
            var crc = (uint)value;
            for (var bit = 0; bit < 8; ++bit) crc = (crc & 1u) == 0 ? crc >>> 1 : 0xedb8_8320 ^ crc >>> 1;
            return crc;
        }).ToArray();
        /// <summary>
        /// The register starts at all ones, and Crc returns its complement, as CRC-32 requires.
        /// </summary>
        private uint _crc = uint.MaxValue;
        public uint Crc => ~_crc; public uint Count { get; private set; }
        private void Record(ReadOnlySpan<byte> bytes)
        {
            cancellation.ThrowIfCancellationRequested();
            // The sum is widened to ulong so it cannot wrap. For example, a Count of 134217000
            // plus a 1000-byte read exceeds 134217728 and throws.
            if ((ulong)Count + (uint)bytes.Length > MaximumXmlCharacters) throw new InvalidDataException("The decompressed legacy XML exceeds 128 MiB.");
            Count += (uint)bytes.Length;
            foreach (var value in bytes) _crc = (_crc >> 8) ^ Table[(int)(_crc ^ value) & 0xff];
        }
        public override int Read(byte[] buffer, int offset, int count) { var read = input.Read(buffer, offset, count); Record(buffer.AsSpan(offset, read)); return read; }
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default)
        {
            token.ThrowIfCancellationRequested();
            // The inner read uses the constructor's token, while the caller's token is checked
            // only before the read.
            var read = await input.ReadAsync(buffer, cancellation);
            Record(buffer.Span[..read]); return read;
        }
        /// <summary>
        /// The array overload forwards to the Memory overload, so each byte is recorded exactly
        /// once.
        /// </summary>
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token) => ReadAsync(buffer.AsMemory(offset, count), token).AsTask();
        public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false;
        /// <summary>
        /// Position reports how many decompressed bytes have passed through.
        /// </summary>
        public override long Length => throw new NotSupportedException(); public override long Position { get => Count; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException(); public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
    /// <summary>
    /// Only xmlns declarations are allowed, plus xsi:nil when allowNil is set. MoveToElement
    /// returns the reader to the element so the caller continues from it.
    /// </summary>
    private static void RequireAttributes(XmlReader reader, bool allowNil)
    {
        if (!reader.HasAttributes) return;
        while (reader.MoveToNextAttribute())
            if (!(reader.NamespaceURI == "http://www.w3.org/2000/xmlns/" || allowNil && reader.LocalName == "nil" && reader.NamespaceURI == "http://www.w3.org/2001/XMLSchema-instance")) throw new InvalidDataException("Unexpected legacy XML attribute.");
        reader.MoveToElement();
    }
}
