/*
 * Builds TDMS files in memory, segment by segment, and saves all the bytes at the end.
 * TdmsTestObject serialises one object's path, raw data index and typed properties into a
 * segment's metadata. Segment wraps that metadata and the raw bytes in a lead-in whose offsets it
 * computes from their lengths. Raw and Strings turn managed arrays and strings into raw data
 * blocks, which must follow the order of the objects that carry data.
 */
using System.Numerics;
using System.Text;

using TdmsLite.Models;

namespace TdmsLite.Tests;

/// <summary>
/// Writes small little-endian TDMS files for the tests: segments with metadata, properties of
/// every kind and raw data for several data types.
/// </summary>
internal sealed class TdmsTestFileWriter
{
    /// <summary>
    /// Data type codes, written into raw data indexes and property headers.
    /// </summary>
    internal const uint DoubleFloat = 0x0A;
    internal const uint Int16 = 0x02;
    internal const uint Int32 = 0x03;
    internal const uint Int64 = 0x04;
    internal const uint Uint64 = 0x08;
    internal const uint Boolean = 0x21;
    internal const uint String = 0x20;
    internal const uint TimeStamp = 0x44;

    /// <summary>
    /// Table-of-contents flags for the lead-in: metadata present, new object list, and raw data
    /// present.
    /// </summary>
    private const uint TocMetaData = 1 << 1;
    private const uint TocNewObjectList = 1 << 2;
    private const uint TocRawData = 1 << 3;

    /// <summary>
    /// Holds every segment written so far; Save writes it out in one call.
    /// </summary>
    private readonly MemoryStream _file = new();

    /// <summary>
    /// Adds a segment. With objects null the segment repeats the previous segment's objects and
    /// raw data layout.
    /// </summary>
    internal TdmsTestFileWriter Segment(IReadOnlyList<TdmsTestObject>? objects, byte[] rawData)
    {
        // Metadata goes into its own stream first because the lead-in, which is written before it,
        // needs its length.
        var metadata = new MemoryStream();
        var writer = new BinaryWriter(metadata);
        // A segment without objects gets only the raw data flag, so a reader keeps the previous
        // object list and layout. With no objects and no raw data, the flags are zero.
        uint toc = rawData.Length > 0 ? TocRawData : 0;

        if (objects is not null)
        {
            toc |= TocMetaData | TocNewObjectList;
            writer.Write((uint)objects.Count);
            foreach (var tdmsObject in objects)
            {
                tdmsObject.WriteTo(writer);
            }
        }

        // BinaryWriter writes numbers little-endian. It is not disposed, because disposing it
        // would also close _file.
        var lead = new BinaryWriter(_file);
        lead.Write(Encoding.ASCII.GetBytes("TDSm"));
        lead.Write(toc);
        lead.Write(4713u);
        // Next-segment offset = metadata + raw length, and raw-data offset = metadata length; for
        // example, 200 metadata bytes and 1000 raw bytes give 1200 and 200.
        lead.Write((ulong)(metadata.Length + rawData.Length));
        lead.Write((ulong)metadata.Length);
        lead.Write(metadata.ToArray());
        lead.Write(rawData);
        return this;
    }

    internal void Save(string path) => File.WriteAllBytes(path, _file.ToArray());

    /// <summary>
    /// Concatenates the blocks: byte arrays as they are, and other arrays of primitives as their
    /// in-memory bytes in host byte order, so a double[1500] adds 12000 bytes.
    /// </summary>
    internal static byte[] Raw(params Array[] blocks)
    {
        var stream = new MemoryStream();
        foreach (var block in blocks)
        {
            if (block is byte[] bytes)
            {
                stream.Write(bytes, 0, bytes.Length);
                continue;
            }

            var buffer = new byte[Buffer.ByteLength(block)];
            Buffer.BlockCopy(block, 0, buffer, 0, buffer.Length);
            stream.Write(buffer, 0, buffer.Length);
        }

        return stream.ToArray();
    }

    /// <summary>
    /// String raw data: the end offset of each string, then the UTF-8 text.
    /// </summary>
    internal static byte[] Strings(params string[] values)
    {
        var text = values.Select(Encoding.UTF8.GetBytes).ToList();
        var offsets = new uint[values.Length];
        uint end = 0;
        for (var index = 0; index < values.Length; index++)
        {
            end += (uint)text[index].Length;
            offsets[index] = end;
        }

        // All offsets come before all text; for "plain", "comma, inside" and "say \"hi\"" the
        // offsets are 5, 18 and 26, giving 12 + 26 = 38 bytes.
        return Raw([offsets, .. text]);
    }

    /// <summary>
    /// The length prefix counts UTF-8 bytes, not characters.
    /// </summary>
    internal static void WriteString(BinaryWriter writer, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        writer.Write((uint)bytes.Length);
        writer.Write(bytes);
    }
}

internal sealed class TdmsTestObject(string path)
{
    /// <summary>
    /// Properties are written in insertion order, and a repeated name is written twice.
    /// </summary>
    private readonly List<(string Name, object Value)> _properties = new();
    /// <summary>
    /// Null means the object carries no raw data in its segment.
    /// </summary>
    private (uint DataType, ulong Count, ulong TotalSize)? _rawIndex;

    internal static TdmsTestObject Root() => new("/");

    internal static TdmsTestObject Group(string group) => new($"/'{group}'");

    /// <summary>
    /// Single quotes inside the channel name are doubled; group names are used as given.
    /// </summary>
    internal static TdmsTestObject Channel(string group, string channel) => new($"/'{group}'/'{channel.Replace("'", "''")}'");

    /// <summary>
    /// count is the number of values per segment. totalSize is written only for String data, as the
    /// byte length of that segment's string block.
    /// </summary>
    internal TdmsTestObject Data(uint dataType, long count, long totalSize = 0)
    {
        _rawIndex = (dataType, (ulong)count, (ulong)totalSize);
        return this;
    }

    internal TdmsTestObject Property(string name, object value)
    {
        _properties.Add((name, value));
        return this;
    }

    internal void WriteTo(BinaryWriter writer)
    {
        TdmsTestFileWriter.WriteString(writer, path);
        // 0xFFFFFFFF marks no raw data. Otherwise the index is 4 + 4 + 4 + 8 = 20 bytes (length,
        // type, dimension 1, count), plus 8 bytes of total size for String data, making 28.
        if (_rawIndex is not { } index)
        {
            writer.Write(0xFFFFFFFFu);
        }
        else
        {
            writer.Write(index.DataType == TdmsTestFileWriter.String ? 28u : 20u);
            writer.Write(index.DataType);
            writer.Write(1u);
            writer.Write(index.Count);
            if (index.DataType == TdmsTestFileWriter.String)
            {
                writer.Write(index.TotalSize);
            }
        }

        writer.Write((uint)_properties.Count);
        foreach (var (name, value) in _properties)
        {
            TdmsTestFileWriter.WriteString(writer, name);
            // Each property is written as name, type code, value; the value's CLR type picks the
            // TDMS type, so an int and a long holding the same number are encoded differently.
            switch (value)
            {
                case string text:
                    writer.Write(TdmsTestFileWriter.String);
                    TdmsTestFileWriter.WriteString(writer, text);
                    break;
                case bool flag:
                    writer.Write(TdmsTestFileWriter.Boolean);
                    // BinaryWriter writes a bool as a single byte.
                    writer.Write(flag);
                    break;
                case int number:
                    writer.Write(TdmsTestFileWriter.Int32);
                    writer.Write(number);
                    break;
                case long number:
                    writer.Write(TdmsTestFileWriter.Int64);
                    writer.Write(number);
                    break;
                case ulong number:
                    writer.Write(TdmsTestFileWriter.Uint64);
                    writer.Write(number);
                    break;
                case double number:
                    writer.Write(TdmsTestFileWriter.DoubleFloat);
                    writer.Write(number);
                    break;
                case TdmsTimestampPropertyValue timestamp:
                    writer.Write(TdmsTestFileWriter.TimeStamp);
                    // The fraction field is written before the seconds field.
                    writer.Write(timestamp.SecondFractions);
                    writer.Write(timestamp.Seconds);
                    break;
                case Complex complex:
                    writer.Write(0x10000Du);
                    writer.Write(complex.Real);
                    writer.Write(complex.Imaginary);
                    break;
                // Values of other types, such as float or short, have no case here and throw.
                default:
                    throw new ArgumentException($"No TDMS property type for {value.GetType().Name}.");
            }
        }
    }
}
