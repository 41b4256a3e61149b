/*
 * Converts lists of ReplayEvent into a compact columnar byte block and back, and optionally
 * compresses that block with Zstandard. Encoding serializes each event with System.Text.Json and
 * flattens the JSON into one column per dotted path and value kind. Each column is written as a
 * presence bitmap followed by delta-coded numbers, times or dictionary-coded text. Decoding reads
 * the columns back, rebuilds the path tree and builds each row through a per-type plan that sets
 * constructor arguments or properties directly, using JSON deserialization for shapes or values it
 * cannot map natively.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using DorneRa.Domain;

namespace DorneRa.Persistence.MarketStore;

/// <summary>Journal-specific columnar codec for contiguous public event segments.</summary>
public static class MarketEventBlockCodec
{
    public const int Layout = 1;
    public const int ZstandardCodec = 1;
    public const int DefaultCompressionLevel = 9;

    /// <summary>
    /// A column is created the first time its path and kind appear, so column order follows first
    /// appearance across rows and depth-first order within a row. The block holds the row count,
    /// then the column count, then every column in that order, and Decode reads them back in the
    /// same sequence.
    /// </summary>
    public static byte[] Encode(IReadOnlyList<ReplayEvent> events)
    {
        ArgumentNullException.ThrowIfNull(events);
        var byPath = new Dictionary<ColumnKey, Column>();
        var order = new List<Column>();
        for (var row = 0; row < events.Count; row++)
            Flatten(JsonSerializer.SerializeToElement(events[row]), string.Empty, row, events.Count, byPath, order);
        var buffer = new ArrayBufferWriter<byte>(Math.Max(256, events.Count * 32));
        WriteVarint(buffer, (ulong)events.Count);
        WriteVarint(buffer, (ulong)order.Count);
        foreach (var column in order)
            WriteColumn(buffer, column, events.Count);
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Reads the header and all columns first, and then requires the block to end exactly where the
    /// last column ended, so extra bytes fail before any object is built. The row and column counts
    /// pass through checked casts, which throw OverflowException when a count exceeds int.
    /// </summary>
    public static List<ReplayEvent> Decode(ReadOnlySpan<byte> block)
    {
        var position = 0;
        var rows = checked((int)ReadVarint(block, ref position));
        var columnCount = checked((int)ReadVarint(block, ref position));
        var columns = new DecodedColumn[columnCount];
        for (var i = 0; i < columnCount; i++) columns[i] = ReadColumn(block, ref position, rows);
        if (position != block.Length) throw new InvalidDataException("Market block has trailing bytes.");
        // Builds a tree keyed by path segments, with object-presence columns attached to Presence
        // and all other kinds to Values. Children keep column order, so rebuilt JSON lists
        // properties in first-seen order. Seal must run after the last column is attached and
        // before the plan reads ValueColumns or AllColumns.
        var tree = new PathNode();
        for (var column = 0; column < columnCount; column++)
        {
            var node = tree;
            foreach (var segment in columns[column].Path) node = node.Child(segment);
            if (columns[column].Kind == ColumnKind.Object) node.Presence.Add(column); else node.Values.Add(column);
        }
        tree.Seal();
        var result = new List<ReplayEvent>(rows);
        // One fallback serves every row of this call and reuses its buffer and writer.
        var fallback = new JsonFallback();
        // The plan is built once per block from the sealed tree and reused for every row.
        var plan = ObjectPlan.Create(typeof(ReplayEvent), tree, columns);
        for (var row = 0; row < rows; row++)
            result.Add((ReplayEvent)(plan.Materialize(row, fallback) ?? throw new InvalidDataException("Market block row is empty.")));
        return result;
    }

    /// <summary>
    /// Rebuilds one row's JSON object for a subtree. A child with a present value column is written
    /// as that value. A child with only presence or nested columns set is written as a nested
    /// object. A child with nothing present is left out, which matches how Flatten dropped nulls.
    /// For example, a row whose Meta.Tag column is present and whose Meta presence column is set
    /// yields {"Meta":{"Tag":...}}.
    /// </summary>
    private static void WriteObject(Utf8JsonWriter writer, PathNode node, DecodedColumn[] columns, int row)
    {
        writer.WriteStartObject();
        foreach (var (name, child) in node.Children)
        {
            var valueColumn = PresentValue(child, columns, row);
            if (valueColumn >= 0)
            {
                writer.WritePropertyName(name);
                WriteValue(writer, columns[valueColumn], row);
            }
            else if (HasObject(child, columns, row))
            {
                writer.WritePropertyName(name);
                WriteObject(writer, child, columns, row);
            }
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Returns the index of a value column at this node that is present in the row, or -1 if none
    /// is. A path can own several value columns when different rows stored different kinds there.
    /// If several are present, the last one in column order wins.
    /// </summary>
    private static int PresentValue(PathNode node, DecodedColumn[] columns, int row)
    {
        var found = -1;
        foreach (var column in node.ValueColumns)
            if (columns[column].IsPresent(row)) found = column;
        return found;
    }

    /// <summary>
    /// Is true when any column at this node or below holds a value in the row. This covers an empty
    /// nested object, which is recorded only through its presence column.
    /// </summary>
    private static bool HasObject(PathNode node, DecodedColumn[] columns, int row)
    {
        foreach (var column in node.AllColumns)
            if (columns[column].IsPresent(row)) return true;
        return false;
    }

    /// <summary>
    /// Json and RawNumber cells hold the original JSON text and are written raw, so arrays, and
    /// numbers that decimal could not reproduce, come back with their original spelling.
    /// </summary>
    private static void WriteValue(Utf8JsonWriter writer, DecodedColumn column, int row)
    {
        switch (column.Kind)
        {
            case ColumnKind.Decimal: writer.WriteNumberValue(column.Decimals![row]); break;
            case ColumnKind.Time: writer.WriteStringValue(column.Times![row]); break;
            case ColumnKind.Boolean: writer.WriteBooleanValue(column.Booleans![row]); break;
            case ColumnKind.String: writer.WriteStringValue(column.Texts![row]); break;
            case ColumnKind.Json: case ColumnKind.RawNumber: writer.WriteRawValue(column.Texts![row]); break;
            default: throw new InvalidDataException($"Unknown market column kind {(byte)column.Kind}.");
        }
    }

    /// <summary>
    /// Compresses into a buffer sized to the encoder's worst-case bound and copies out only the
    /// written bytes. It then decompresses that copy and compares it with the input, and throws on
    /// any mismatch rather than return bytes that would not restore the block.
    /// </summary>
    public static byte[] Compress(ReadOnlySpan<byte> block, int level = DefaultCompressionLevel)
    {
        var buffer = new byte[checked((int)ZstandardEncoder.GetMaxCompressedLength(block.Length))];
        if (!ZstandardEncoder.TryCompress(block, buffer, out var written, level, 24))
            throw new InvalidOperationException("Market block compression failed.");
        var result = buffer.AsSpan(0, written).ToArray();
        // Output must never contain an unverifiable codec candidate.
        if (!Decompress(result, block.Length).AsSpan().SequenceEqual(block))
            throw new InvalidDataException("Market block compression did not round-trip.");
        return result;
    }

    /// <summary>
    /// The caller must pass the exact uncompressed length. A decoder failure and a shorter result
    /// both throw InvalidDataException.
    /// </summary>
    public static byte[] Decompress(ReadOnlySpan<byte> compressed, int rawLength)
    {
        var result = new byte[rawLength];
        if (!ZstandardDecoder.TryDecompress(compressed, result, out var written) || written != rawLength)
            throw new InvalidDataException("Market block cannot be decompressed.");
        return result;
    }

    /// <summary>
    /// Walks one serialized row depth-first, joining property names with dots into paths such as
    /// Trade.Price. Each leaf goes into the column for its path and kind. A property whose value is
    /// null produces no cell, so its presence bit stays clear.
    /// </summary>
    private static void Flatten(JsonElement element, string path, int row, int rows, Dictionary<ColumnKey, Column> columns, List<Column> order)
    {
        void Set(ColumnKey key, object value)
        {
            // Columns are created lazily with one slot per row. Rows that never reach this path
            // keep null in that slot, which becomes a clear presence bit.
            if (!columns.TryGetValue(key, out var target)) { target = new Column(key, rows); columns.Add(key, target); order.Add(target); }
            target.Values[row] = value;
        }
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                // Non-root objects record a presence marker so that an object with no stored
                // fields, such as {}, can still be rebuilt. The root needs no marker because it is
                // the row itself.
                if (path.Length > 0) Set(new ColumnKey(path, ColumnKind.Object), true);
                foreach (var property in element.EnumerateObject())
                {
                    // Dots are the path separator and Decode splits paths on them, so a dotted
                    // name would come back as nested objects; such a name is rejected instead.
                    if (property.Name.Contains('.', StringComparison.Ordinal)) throw new InvalidDataException($"A market field name cannot contain a dot: {property.Name}");
                    Flatten(property.Value, path.Length == 0 ? property.Name : path + "." + property.Name, row, rows, columns, order);
                }
                break;
            case JsonValueKind.Null: case JsonValueKind.Undefined: break;
            case JsonValueKind.Array: Set(new ColumnKey(path, ColumnKind.Json), element.GetRawText()); break;
            case JsonValueKind.True: case JsonValueKind.False: Set(new ColumnKey(path, ColumnKind.Boolean), element.ValueKind == JsonValueKind.True); break;
            case JsonValueKind.Number:
                var text = element.GetRawText();
                // A number becomes a Decimal cell only when decimal prints it back as the
                // identical text. For example, 1.50 prints as 1.50 and is stored as Decimal, while
                // 1e5 prints as 100000 and is kept verbatim as RawNumber.
                if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && number.ToString(CultureInfo.InvariantCulture) == text)
                    Set(new ColumnKey(path, ColumnKind.Decimal), number);
                else Set(new ColumnKey(path, ColumnKind.RawNumber), text);
                break;
            case JsonValueKind.String:
                var textValue = element.GetString()!;
                // Strings that TryTime accepts are stored as times; all others, including
                // timestamps in other spellings, stay strings.
                if (TryTime(textValue, out var time)) Set(new ColumnKey(path, ColumnKind.Time), time);
                else Set(new ColumnKey(path, ColumnKind.String), textValue);
                break;
        }
    }

    /// <summary>
    /// Accepts only text that the serializer would write identically for the parsed DateTimeOffset,
    /// so a Time cell always writes back as the same string. The first line is a cheap prefilter.
    /// The shortest accepted form has 19 characters of date and time with no fraction, plus a
    /// 6-character offset such as +00:00, which gives the 25-character minimum.
    /// </summary>
    private static bool TryTime(string text, out DateTimeOffset value)
    {
        value = default;
        if (text.Length < 25 || text[4] != '-' || text[10] != 'T') return false;
        if (!DateTimeOffset.TryParseExact(text, "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture, DateTimeStyles.None, out value)) return false;
        // Rejects text that parses but would serialize differently, such as a fraction ending in
        // zero, which the serializer drops.
        return JsonSerializer.Serialize(value) == "\"" + text + "\"";
    }

    /// <summary>
    /// One path can hold separate columns per kind, for example when one row stores a Decimal there
    /// and another row a RawNumber.
    /// </summary>
    private readonly record struct ColumnKey(string Path, ColumnKind Kind);
    private sealed class Column(ColumnKey key, int rows)
    {
        public ColumnKey Key { get; } = key;
        /// <summary>
        /// Indexed by row, where null means absent. Object columns store true.
        /// </summary>
        public object?[] Values { get; } = new object?[rows];
    }

    /// <summary>
    /// A column is laid out as the kind byte, the UTF-8 path length and bytes, and a presence
    /// bitmap of (rows + 7) / 8 bytes, followed by entries for present rows only. Row r is bit r
    /// &amp; 7 of byte r &gt;&gt; 3. With 10 rows the bitmap is 2 bytes, and row 9 is bit 1 of the
    /// second byte.
    /// </summary>
    private static void WriteColumn(IBufferWriter<byte> buffer, Column column, int rows)
    {
        buffer.Write([(byte)column.Key.Kind]);
        var pathBytes = Encoding.UTF8.GetBytes(column.Key.Path);
        WriteVarint(buffer, (ulong)pathBytes.Length);
        buffer.Write(pathBytes);
        var present = new byte[(rows + 7) / 8];
        for (var row = 0; row < rows; row++) if (column.Values[row] is not null) present[row >> 3] |= (byte)(1 << (row & 7));
        buffer.Write(present);
        // The delta bases start at zero in every column and advance only on present rows.
        // ReadColumn keeps the same bases, so both sides must skip absent rows identically.
        Int128 previousDecimal = 0;
        long previousTicks = 0;
        // The text dictionary is per column. A first occurrence writes 0, its byte length and its
        // bytes, and a repeat writes its dictionary index plus one. For example, a, b, a become 0
        // 1 a, 0 1 b, 1.
        var dictionary = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var value in column.Values)
        {
            if (value is null) continue;
            switch (column.Key.Kind)
            {
                // Object columns carry only their bitmap.
                case ColumnKind.Object: continue;
                case ColumnKind.Decimal:
                    // Writes the zigzag delta of the signed mantissa from the previous present
                    // cell, then the scale. For example, 1.50 followed by 1.55 gives mantissas 150
                    // and 155, so the deltas are 150 and 5, each with scale 2.
                    var (mantissa, scale) = Split((decimal)value);
                    WriteSigned(buffer, mantissa - previousDecimal); WriteVarint(buffer, scale); previousDecimal = mantissa; break;
                case ColumnKind.Time:
                    // Stores the delta of UTC ticks plus the offset in whole minutes, so both the
                    // instant and the original offset survive.
                    var time = (DateTimeOffset)value; WriteSigned(buffer, time.UtcTicks - previousTicks); WriteSigned(buffer, (long)time.Offset.TotalMinutes); previousTicks = time.UtcTicks; break;
                case ColumnKind.Boolean: buffer.Write([(byte)((bool)value ? 1 : 0)]); break;
                default:
                    var text = (string)value;
                    if (dictionary.TryGetValue(text, out var id)) WriteVarint(buffer, (ulong)id + 1);
                    else
                    {
                        dictionary.Add(text, dictionary.Count);
                        WriteVarint(buffer, (byte)0);
                        var bytes = Encoding.UTF8.GetBytes(text);
                        WriteVarint(buffer, (ulong)bytes.Length);
                        buffer.Write(bytes);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Mirrors WriteColumn and must read the fields in the same order. Only the value array for the
    /// column's kind is allocated. Absent rows keep default entries, and callers check IsPresent
    /// before reading a cell.
    /// </summary>
    private static DecodedColumn ReadColumn(ReadOnlySpan<byte> block, ref int position, int rows)
    {
        var kind = (ColumnKind)block[position++];
        // Kinds outside the enum's range of 1 to 7 are rejected before the path is read.
        if (kind is < ColumnKind.Decimal or > ColumnKind.Object) throw new InvalidDataException($"Unknown market column kind {(byte)kind}.");
        var pathLength = checked((int)ReadVarint(block, ref position));
        var path = Encoding.UTF8.GetString(block.Slice(position, pathLength)).Split('.');
        position += pathLength;
        var bitmap = block.Slice(position, (rows + 7) / 8).ToArray(); position += bitmap.Length;
        var decimals = kind == ColumnKind.Decimal ? new decimal[rows] : null;
        var times = kind == ColumnKind.Time ? new DateTimeOffset[rows] : null;
        var booleans = kind == ColumnKind.Boolean ? new bool[rows] : null;
        var texts = kind is ColumnKind.String or ColumnKind.Json or ColumnKind.RawNumber ? new string[rows] : null;
        Int128 previousDecimal = 0;
        long previousTicks = 0;
        var dictionary = new List<string>();
        for (var row = 0; row < rows; row++)
        {
            if ((bitmap[row >> 3] & (1 << (row & 7))) == 0) continue;
            switch (kind)
            {
                case ColumnKind.Object: break;
                case ColumnKind.Decimal:
                    // Adds the delta to the previous mantissa, undoing the delta coding in
                    // WriteColumn; the checked cast requires the scale to fit in a byte.
                    previousDecimal += ReadSigned128(block, ref position);
                    var scale = checked((byte)ReadVarint(block, ref position));
                    decimals![row] = Join(previousDecimal, scale); break;
                case ColumnKind.Time:
                    previousTicks += (long)ReadSigned128(block, ref position);
                    var offset = TimeSpan.FromMinutes((long)ReadSigned128(block, ref position));
                    // The stored ticks are UTC, but this constructor takes local ticks, so the
                    // offset is added back. For example, UTC 10:00 with an offset of +02:00
                    // becomes local 12:00 at +02:00.
                    times![row] = new DateTimeOffset(previousTicks + offset.Ticks, offset);
                    break;
                case ColumnKind.Boolean: booleans![row] = block[position++] != 0; break;
                default:
                    var idValue = ReadVarint(block, ref position);
                    string value;
                    // Id 0 introduces a new string and appends it to the list; id n refers to the
                    // n-th string added, at index n - 1.
                    if (idValue == 0)
                    {
                        var length = checked((int)ReadVarint(block, ref position));
                        value = Encoding.UTF8.GetString(block.Slice(position, length)); position += length;
                        dictionary.Add(value);
                    }
                    else
                    {
                        value = dictionary[checked((int)idValue - 1)];
                    }
                    texts![row] = value;
                    break;
            }
        }
        return new(kind, path, bitmap) { Decimals = decimals, Times = times, Booleans = booleans, Texts = texts };
    }

    /// <summary>
    /// Reads the decimal's raw parts. The three low ints form the 96-bit magnitude, bit 31 of the
    /// flags int is the sign, and bits 16 to 23 hold the scale. For example, -1.50m gives mantissa
    /// -150 and scale 2.
    /// </summary>
    private static (Int128 Mantissa, byte Scale) Split(decimal value)
    {
        Span<int> bits = stackalloc int[4]; decimal.GetBits(value, bits);
        Int128 mantissa = (uint)bits[2]; mantissa = mantissa << 32 | (uint)bits[1]; mantissa = mantissa << 32 | (uint)bits[0];
        var negative = bits[3] < 0;
        var scale = (byte)((bits[3] >> 16) & 0xff);
        return (negative ? -mantissa : mantissa, scale);
    }

    /// <summary>
    /// Reverses Split. A mantissa within plus or minus long.MaxValue takes the narrow path with a
    /// zero high int. A larger one is rebuilt from its 128-bit magnitude and rejected if that needs
    /// more than 96 bits.
    /// </summary>
    private static decimal Join(Int128 mantissa, byte scale)
    {
        if (mantissa >= -long.MaxValue && mantissa <= long.MaxValue)
        {
            var small = (long)mantissa;
            var magnitude = (ulong)(small < 0 ? -small : small);
            return new decimal((int)magnitude, (int)(magnitude >> 32), 0, small < 0, scale);
        }
        var negative = mantissa < 0;
        var wide = (UInt128)(negative ? -mantissa : mantissa);
        if (wide >> 96 != 0) throw new InvalidDataException("Market decimal is out of range.");
        return new decimal((int)wide, (int)(wide >> 32), (int)(wide >> 64), negative, scale);
    }

    /// <summary>
    /// Zigzag coding keeps small magnitudes short: 0, -1, 1 and -2 become 0, 1, 2 and 3 before
    /// being written as a varint.
    /// </summary>
    private static void WriteSigned(IBufferWriter<byte> buffer, Int128 value) => WriteVarint(buffer, unchecked((UInt128)((value << 1) ^ (value >> 127))));
    /// <summary>
    /// The fast path decodes up to nine varint bytes (63 payload bits) into a ulong and un-zigzags
    /// it as a long. A longer varint, or one that runs past the end, rewinds to its start and is
    /// re-read by the 128-bit reader, which throws on truncation.
    /// </summary>
    private static Int128 ReadSigned128(ReadOnlySpan<byte> block, ref int position)
    {
        var start = position;
        ulong small = 0;
        for (var shift = 0; shift < 63 && position < block.Length; shift += 7)
        {
            var next = block[position++];
            small |= (ulong)(next & 0x7f) << shift;
            if ((next & 0x80) == 0)
                return (long)(small >>> 1) ^ -((long)small & 1);
        }
        position = start;
        var zigzag = ReadVarint128(block, ref position);
        return (Int128)(zigzag >> 1) ^ -(Int128)(zigzag & 1);
    }
    /// <summary>
    /// Uses little-endian base 128: seven bits per byte with the low group first, and the high bit
    /// set on every byte but the last. For example, 300 is written as 0xAC 0x02. A 128-bit value
    /// needs at most 19 bytes, which is the scratch size.
    /// </summary>
    private static void WriteVarint(IBufferWriter<byte> buffer, UInt128 value)
    {
        Span<byte> scratch = stackalloc byte[19];
        var count = 0;
        do
        {
            var low = (byte)(value & 0x7f);
            value >>= 7;
            scratch[count++] = value == 0 ? low : (byte)(low | 0x80);
        } while (value != 0);
        buffer.Write(scratch[..count]);
    }
    /// <summary>
    /// Single-byte values are returned directly; anything longer goes through the 128-bit reader
    /// and must fit in a ulong.
    /// </summary>
    private static ulong ReadVarint(ReadOnlySpan<byte> block, ref int position)
    {
        if (position < block.Length && block[position] < 0x80)
            return block[position++];
        var value = ReadVarint128(block, ref position);
        if (value > ulong.MaxValue) throw new InvalidDataException("Market block varint is out of range.");
        return (ulong)value;
    }

    /// <summary>
    /// Reads at most 19 bytes, at shifts 0 through 126. It throws if the input ends mid-varint or
    /// if the 19th byte still has its continuation bit set.
    /// </summary>
    private static UInt128 ReadVarint128(ReadOnlySpan<byte> block, ref int position)
    {
        UInt128 value = 0;
        for (var shift = 0; shift <= 126; shift += 7)
        {
            if (position >= block.Length) throw new InvalidDataException("Market block is truncated.");
            var next = block[position++];
            value |= ((UInt128)(next & 0x7f) << shift);
            if ((next & 0x80) == 0) return value;
        }
        throw new InvalidDataException("Market block varint is too long.");
    }

    /// <summary>
    /// Binds one CLR type to one path node. Each child node is matched by ordinal name to a JSON
    /// property that is settable or bound to a constructor parameter. A child with nested columns
    /// gets its own plan for the property's non-nullable type. Children without a matching property
    /// keep a null Property and are skipped. A type without a contract is built entirely through
    /// JSON.
    /// </summary>
    private sealed class ObjectPlan
    {
        private readonly Type _type;
        private readonly PathNode _node;
        private readonly DecodedColumn[] _columns;
        private readonly TypeContract? _contract;
        private readonly Member[] _members = [];
        private ObjectPlan(Type type, PathNode node, DecodedColumn[] columns)
        {
            _type = type; _node = node; _columns = columns; _contract = TypeContract.For(type);
            if (_contract is not null)
                _members = node.Children.Select(child =>
                {
                    if (!_contract.Properties.TryGetValue(child.Key, out var property)) return new Member(child.Value, null, null);
                    var propertyType = Nullable.GetUnderlyingType(property.Info.PropertyType) ?? property.Info.PropertyType;
                    // A nested plan is built only when the child node has children or presence
                    // columns, meaning some row stored it as an object.
                    var nested = child.Value.Children.Count > 0 || child.Value.Presence.Count > 0 ? Create(propertyType, child.Value, columns) : null;
                    return new Member(child.Value, property, nested);
                }).ToArray();
        }
        public static ObjectPlan Create(Type type, PathNode node, DecodedColumn[] columns)
        {
            return new(type, node, columns);
        }
        public object? Materialize(int row, JsonFallback json)
        {
            if (_contract is null) return json.ReadObject(_node, _columns, row, _type);
            // DefaultArguments is copied for each row so that one row's arguments never carry into
            // the next. A null copy means the type has a parameterless factory, so the object is
            // created up front.
            var constructorArguments = _contract.DefaultArguments?.ToArray();
            var target = constructorArguments is null ? _contract.Create!() : null;
            List<(PropertyContract Property, object? Value)>? delayed = null;
            // Enumerate the type metadata once per object rather than once per field.
            // Presence columns remain responsible for optional object nullability.
            foreach (var member in _members)
            {
                if (member.Property is not { } contract) continue;
                object? value;
                // A present value column wins. Otherwise any nested data builds the property
                // through the nested plan, or through JSON when there is no plan or the plan
                // returns null. With neither, the property is left untouched, so constructor
                // defaults or initializer values remain.
                var valueColumn = PresentValue(member.Node, _columns, row);
                if (valueColumn >= 0) value = Convert(_columns[valueColumn], row, contract, json);
                else if (HasObject(member.Node, _columns, row))
                    value = member.Nested?.Materialize(row, json) ?? json.ReadObject(member.Node, _columns, row, contract.Info.PropertyType);
                else continue;
                // Constructor-bound values fill their argument slot. For a constructor-built type,
                // settable properties without a parameter wait in delayed and are applied after
                // construction, because no instance exists before then.
                if (constructorArguments is not null && contract.Parameter >= 0)
                    constructorArguments[contract.Parameter] = value;
                else if (target is not null) contract.Set(target, value);
                else (delayed ??= []).Add((contract, value));
            }
            if (constructorArguments is null) return target;
            target = _contract.Construct!(constructorArguments)!;
            if (delayed is not null)
                foreach (var (contract, value) in delayed) contract.Set(target, value);
            return target;
        }
        /// <summary>
        /// Returns native values without JSON for exact matches. A decimal is returned as is, and
        /// an integral decimal in range becomes a long, an int or an int-backed enum. Times,
        /// booleans and strings go to properties of matching type. For example, 42 for an int
        /// property returns (int)42, while 42.5, or any property with a custom converter, goes
        /// through JSON using the declared property type.
        /// </summary>
        private static object? Convert(DecodedColumn column, int row, PropertyContract property, JsonFallback json)
        {
            // A custom converter may accept the exact public scalar spelling. The
            // spelling map below avoids JSON for only the primitives with one
            // deterministic native representation.
            if (property.Target is { } target)
            switch (column.Kind)
            {
                case ColumnKind.Decimal:
                    var number = column.Decimals![row];
                    if (target == typeof(decimal)) return number;
                    if (decimal.IsInteger(number))
                    {
                        if (target == typeof(long) && number >= long.MinValue && number <= long.MaxValue) return (long)number;
                        if (target == typeof(int) && number >= int.MinValue && number <= int.MaxValue) return (int)number;
                        if (property.IntEnum && number >= int.MinValue && number <= int.MaxValue) return Enum.ToObject(target, (int)number);
                    }
                    break;
                case ColumnKind.Time: if (target == typeof(DateTimeOffset)) return column.Times![row]; break;
                case ColumnKind.Boolean: if (target == typeof(bool)) return column.Booleans![row]; break;
                case ColumnKind.String: if (target == typeof(string)) return column.Texts![row]; break;
            }
            return json.ReadValue(column, row, property.Info.PropertyType);
        }
        private sealed record Member(PathNode Node, PropertyContract? Property, ObjectPlan? Nested);
    }

    /// <summary>
    /// Holds per-type construction and property metadata taken from the default System.Text.Json
    /// options and cached for the process. A null contract means the type is handled through JSON.
    /// </summary>
    private sealed class TypeContract
    {
        private static readonly JsonSerializerOptions Options = JsonSerializerOptions.Default;
        private static readonly ConcurrentDictionary<Type, TypeContract?> Cache = new();
        public required Dictionary<string, PropertyContract> Properties { get; init; }
        public Func<object>? Create { get; init; }
        public Func<object?[], object?>? Construct { get; init; }
        public object?[]? DefaultArguments { get; init; }

        public static TypeContract? For(Type type)
        {
            return Cache.GetOrAdd(type, Build);
        }

        private static TypeContract? Build(Type type)
        {
            var info = Options.GetTypeInfo(type);
            // Only object-kind types served by a converter from the System.Text.Json namespace get
            // a contract, so a type with its own converter keeps that converter's behavior through
            // the JSON fallback.
            if (info.Kind != JsonTypeInfoKind.Object ||
                info.Converter.GetType().Namespace?.StartsWith("System.Text.Json", StringComparison.Ordinal) != true)
                return null;
            Func<object>? create = null;
            Func<object?[], object?>? construct = null;
            object?[]? defaults = null;
            // GetConstructor(Type.EmptyTypes) finds only a public parameterless constructor;
            // without one, the serializer's own factory is used.
            if (info.CreateObject is { } factory)
            {
                // Retain STJ acceptance/null semantics, but use a direct constructor
                // call when the object metadata proves its parameterless shape.
                create = type.GetConstructor(Type.EmptyTypes) is { } emptyConstructor
                    ? Expression.Lambda<Func<object>>(Expression.Convert(Expression.New(emptyConstructor), typeof(object))).Compile()
                    : factory;
            }
            else
            {
                // Requires the serializer's chosen constructor, and every parameter position from
                // 0 to n - 1 must be bound to exactly one property, otherwise the type falls back
                // to JSON. For a two-parameter constructor, the bound positions must be exactly 0
                // and 1.
                if (info.ConstructorAttributeProvider is not System.Reflection.ConstructorInfo ctor) return null;
                var parameters = ctor.GetParameters();
                if (!info.Properties.Where(p => p.AssociatedParameter is not null).Select(p => p.AssociatedParameter!.Position)
                    .Order().SequenceEqual(Enumerable.Range(0, parameters.Length))) return null;
                var arguments = Expression.Parameter(typeof(object[]));
                construct = Expression.Lambda<Func<object?[], object?>>(
                    Expression.Convert(Expression.New(ctor, parameters.Select((parameter, i) => Expression.Convert(Expression.ArrayIndex(arguments, Expression.Constant(i)), parameter.ParameterType))), typeof(object)),
                    arguments).Compile();
                // Each slot takes the declared default when there is one, default(T) for other
                // value types, and null otherwise. These slots stand in for fields that a row
                // lacks.
                defaults = [.. parameters.Select(parameter => parameter.HasDefaultValue && parameter.DefaultValue is not DBNull ? parameter.DefaultValue : parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null)];
            }
            // Keys use ordinal JSON names. Properties that have neither a setter nor a constructor
            // parameter are excluded, and the first property with a given name wins.
            var properties = new Dictionary<string, PropertyContract>(StringComparer.Ordinal);
            foreach (var property in info.Properties)
            {
                if (property.Set is null && property.AssociatedParameter is null) continue;
                if (!properties.ContainsKey(property.Name))
                    properties.Add(property.Name, new PropertyContract(type, property));
            }
            return new TypeContract { Properties = properties, Create = create, Construct = construct, DefaultArguments = defaults };
        }
    }

    /// <summary>
    /// Target is the non-nullable property type, or null when the property has a custom converter,
    /// so that Convert skips its native shortcuts. Set prefers a compiled setter, then the
    /// serializer's setter, and finally a delegate that throws.
    /// </summary>
    private sealed class PropertyContract
    {
        public PropertyContract(Type owner, JsonPropertyInfo info)
        {
            Info = info;
            Parameter = info.AssociatedParameter?.Position ?? -1;
            Target = info.CustomConverter is null ? Nullable.GetUnderlyingType(info.PropertyType) ?? info.PropertyType : null;
            IntEnum = Target?.IsEnum == true && Enum.GetUnderlyingType(Target) == typeof(int);
            Set = CompileSetter(owner, info) ?? info.Set ??
                ((_, _) => throw new InvalidOperationException($"Read-only market field {info.Name}."));
        }
        public JsonPropertyInfo Info { get; }
        public int Parameter { get; }
        public Type? Target { get; }
        public bool IntEnum { get; }
        public Action<object, object?> Set { get; }

        /// <summary>
        /// Compiles a setter only for a CLR instance property that has a setter (non-public setters
        /// included) and whose type matches the JSON property type; otherwise it returns null.
        /// </summary>
        private static Action<object, object?>? CompileSetter(Type owner, JsonPropertyInfo info)
        {
            if (info.Set is null || info.AttributeProvider is not PropertyInfo property ||
                property.GetSetMethod(true) is not { } setter || setter.IsStatic ||
                property.PropertyType != info.PropertyType) return null;
            var instance = Expression.Parameter(typeof(object)); var value = Expression.Parameter(typeof(object));
            return Expression.Lambda<Action<object, object?>>(
                Expression.Call(Expression.Convert(instance, owner), setter, Expression.Convert(value, info.PropertyType)),
                instance, value).Compile();
        }
    }
    /// <summary>
    /// Rebuilds JSON for one value or subtree in a reused buffer and deserializes it with the
    /// default options. The buffer and writer are reset on every call, so each result depends only
    /// on that call's own write.
    /// </summary>
    private sealed class JsonFallback
    {
        private readonly ArrayBufferWriter<byte> _buffer = new(512);
        private Utf8JsonWriter? _writer;
        public object? ReadObject(PathNode node, DecodedColumn[] columns, int row, Type type)
            => Read(type, writer => WriteObject(writer, node, columns, row));
        public object? ReadValue(DecodedColumn column, int row, Type type)
            => Read(type, writer => WriteValue(writer, column, row));
        private object? Read(Type type, Action<Utf8JsonWriter> write)
        {
            _buffer.ResetWrittenCount();
            // The writer is created once and afterwards Reset onto the cleared buffer.
            // SkipValidation turns off the writer's structural checks.
            if (_writer is null) _writer = new Utf8JsonWriter(_buffer, new() { SkipValidation = true });
            else _writer.Reset(_buffer);
            // Flush moves pending output into the buffer before WrittenSpan is read.
            write(_writer); _writer.Flush();
            return JsonSerializer.Deserialize(_buffer.WrittenSpan, type);
        }
    }
    /// <summary>
    /// A tree of path segments. Children keep insertion order and are found by a linear ordinal
    /// search. Values and Presence hold column indices, and ValueColumns and AllColumns stay empty
    /// until Seal runs.
    /// </summary>
    private sealed class PathNode
    {
        public List<KeyValuePair<string, PathNode>> Children { get; } = [];
        public List<int> Values { get; } = [];
        public List<int> Presence { get; } = [];
        public int[] ValueColumns { get; private set; } = [];
        public int[] AllColumns { get; private set; } = [];

        /// <summary>
        /// Seals children first so that each node's AllColumns can include every column in its
        /// subtree.
        /// </summary>
        public void Seal()
        {
            foreach (var (_, child) in Children) child.Seal();
            ValueColumns = Values.ToArray();
            AllColumns = [.. Values.Concat(Presence).Concat(Children.SelectMany(child => child.Value.AllColumns))];
        }

        public PathNode Child(string name)
        {
            for (var i = 0; i < Children.Count; i++)
                if (Children[i].Key.Equals(name, StringComparison.Ordinal)) return Children[i].Value;
            var result = new PathNode();
            Children.Add(new(name, result));
            return result;
        }
    }
    /// <summary>
    /// Only the array that matches Kind is set, and Object columns have none. IsPresent reads the
    /// same LSB-first bitmap layout that WriteColumn wrote.
    /// </summary>
    private sealed class DecodedColumn(ColumnKind kind, string[] path, byte[] bitmap)
    {
        public ColumnKind Kind { get; } = kind;
        public string[] Path { get; } = path;
        public decimal[]? Decimals { get; init; }
        public DateTimeOffset[]? Times { get; init; }
        public bool[]? Booleans { get; init; }
        public string[]? Texts { get; init; }
        public bool IsPresent(int row) => (bitmap[row >> 3] & (1 << (row & 7))) != 0;
    }
    /// <summary>
    /// These byte values are written into every block and checked by the range test in ReadColumn,
    /// so renumbering them changes how existing blocks decode.
    /// </summary>
    private enum ColumnKind : byte { Decimal = 1, Time, String, Boolean, Json, RawNumber, Object }
}
