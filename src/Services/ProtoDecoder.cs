/*
 * Decodes protobuf wire-format bytes against a message descriptor into a dictionary keyed by field
 * name, without generated classes. DecodeMessage walks the tags and reads each value with the
 * TryRead helpers. It turns raw numbers into typed values through DecodeVarint, DecodeFixed64 and
 * DecodeFixed32, recurses into nested messages, and collects repeated fields into lists. When a
 * value cannot be read, decoding stops and returns what was gathered so far. Fields the descriptor
 * does not know are skipped and counted, and absent singular fields without explicit presence
 * receive protobuf defaults.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace dorvonix.Services;

/// <summary>
/// Holds no state, so one instance can decode any number of messages.
/// </summary>
public sealed class ProtoDecoder
{
    /// <summary>
    /// Overload that discards the unknown-field count.
    /// </summary>
    public Dictionary<string, object?> Decode(MessageDesc message, byte[] data)
        => Decode(message, data, out _);

    /// <summary>
    /// unknownFieldCount totals unknown fields across all nesting levels, because the same ref is
    /// threaded through every recursive call.
    /// </summary>
    public Dictionary<string, object?> Decode(
        MessageDesc message,
        byte[] data,
        out int unknownFieldCount)
    {
        unknownFieldCount = 0;
        return DecodeMessage(message, data, 0, data.Length, 0, ref unknownFieldCount);
    }

    private Dictionary<string, object?> DecodeMessage(
        MessageDesc message,
        byte[] buffer,
        int start,
        int end,
        int depth,
        ref int unknownFieldCount)
    {
        var output = new Dictionary<string, object?>(StringComparer.Ordinal);

        // Bound recursion so a malformed message cannot nest without limit.
        if (depth > 64)
            return output;

        var position = start;

        while (position < end)
        {
            // A tag is a varint holding the field number and wire type, and a failed read or a
            // zero tag ends the message. For example, tag byte 0x12 (18) gives field 2 (18 >> 3)
            // and wire type 2 (18 & 7).
            if (!TryReadVarint(buffer, ref position, end, out var key) || key == 0)
                break;

            var fieldNumber = (int)(key >> 3);
            var wireType = (int)(key & 0x07);

            if (fieldNumber == 0)
                break;

            FieldDesc? field = null;
            // With a null descriptor, field stays null. Every value is then read and dropped, and
            // nothing is counted as unknown, so the result is an empty dictionary.
            message?.Fields.TryGetValue(fieldNumber, out field);

            object? value = null;
            var valid = true;

            switch (wireType)
            {
                // The varint and fixed-size cases read the raw bits first and interpret them only
                // when the field is known. A short read marks the input invalid.
                case 0: // varint
                    if (!TryReadVarint(buffer, ref position, end, out var rawVarint))
                    {
                        valid = false;
                    }
                    else
                    {
                        value = field == null
                            ? (long)rawVarint
                            : DecodeVarint(field, rawVarint);
                    }

                    break;
                case 1: // 64-bit
                    if (!TryReadFixed64(buffer, ref position, end, out var raw64))
                    {
                        valid = false;
                    }
                    else
                    {
                        value = field == null
                            ? raw64
                            : DecodeFixed64(field, raw64);
                    }

                    break;
                case 5: // 32-bit
                    if (!TryReadFixed32(buffer, ref position, end, out var raw32))
                    {
                        valid = false;
                    }
                    else
                    {
                        value = field == null
                            ? raw32
                            : DecodeFixed32(field, raw32);
                    }

                    break;
                case 2: // length-delimited
                    if (!TryReadVarint(buffer, ref position, end, out var length))
                    {
                        valid = false;
                        break;
                    }

                    // Computed in long so a huge declared length cannot wrap int. For example, a
                    // length of 2^40 gives next > end, which stops decoding instead of reading
                    // past the buffer.
                    var next = position + (long)length;

                    if (length > int.MaxValue || next > end)
                    {
                        valid = false;
                        break;
                    }

                    var payloadEnd = (int)next;

                    // Unknown fields must still be consumed so a message newer than the
                    // schema remains readable.
                    if (field == null)
                    {
                        // Unknown length-delimited fields are counted here and then skip the rest
                        // of the loop body through continue, so they are not counted again below.
                        if (message != null)
                            unknownFieldCount++;

                        position = payloadEnd;
                        continue;
                    }

                    // Repeated numeric, bool and enum fields that arrive as one length-delimited
                    // blob are packed runs. The same field may also arrive unpacked, one element
                    // per tag, and both forms append to the same list below.
                    if (field.Repeated && IsPackable(field.Type))
                    {
                        value = DecodePacked(field, buffer, position, payloadEnd);
                    }
                    else
                    {
                        // Strings decode as UTF-8 and bytes become Base64 text. A message field
                        // with no resolved descriptor, or any other type under this wire type,
                        // yields null.
                        value = field.Type switch
                        {
                            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Message =>
                                field.Message == null
                                    ? null
                                    : DecodeMessage(
                                        field.Message,
                                        buffer,
                                        position,
                                        payloadEnd,
                                        depth + 1,
                                        ref unknownFieldCount),
                            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.String =>
                                Encoding.UTF8.GetString(
                                    buffer,
                                    position,
                                    payloadEnd - position),
                            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Bytes =>
                                Convert.ToBase64String(
                                    buffer,
                                    position,
                                    payloadEnd - position),
                            _ => null
                        };
                    }

                    // Moved to the declared end regardless of how far a nested decode got, so a
                    // truncated nested message cannot desynchronise the parent.
                    position = payloadEnd;
                    break;
                case 3: // start group
                    // Groups are skipped wholesale; they are neither decoded nor counted.
                    position = SkipGroup(buffer, position, end);
                    continue;
                case 4: // end group
                    // An end-group tag returns at once, without the default filling at the bottom.
                    return output;
                default:
                    valid = false;
                    break;
            }

            // A failed read stops the loop but keeps the fields already decoded, and defaults are
            // still filled below.
            if (!valid)
                break;

            // Unknown fields from the varint and fixed-size cases are counted here and their
            // values dropped.
            if (field == null)
            {
                if (message != null)
                    unknownFieldCount++;
            }
            else if (field.Repeated)
            {
                // The list is created the first time the field is seen. The type check also
                // replaces any non-list value left under the same name.
                if (!output.TryGetValue(field.Name, out var existing)
                    || existing is not List<object?> list)
                {
                    list = [];
                    output[field.Name] = list;
                }

                // A packed run contributes all its elements, and an unpacked occurrence
                // contributes one.
                if (value is List<object?> values)
                    list.AddRange(values);
                else
                    list.Add(value);
            }
            else
            {
                // For singular fields a later occurrence replaces an earlier one, nested messages
                // included.
                output[field.Name] = value;
            }
        }

        // Map entry messages get no defaults, so only the key and value actually present appear.
        if (message != null && !message.IsMapEntry)
        {
            foreach (var field in message.Fields.Values)
            {
                // Repeated fields, fields with explicit presence, and fields already seen are left
                // alone; the rest get their type's zero value.
                if (!field.Repeated &&
                    !field.HasExplicitPresence &&
                    !output.ContainsKey(field.Name))
                {
                    output[field.Name] = DefaultValue(field);
                }
            }
        }

        return output;
    }

    /// <summary>
    /// Defaults use the same CLR types the decoders produce: long for every signed integer, ulong
    /// for every unsigned one, float and double for the floating types, and a name string for enums
    /// whose zero value is named.
    /// </summary>
    private static object? DefaultValue(FieldDesc field)
    {
        var type = field.Type;

        return type switch
        {
            // Numeric scalars have zero as their protobuf default.
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Double => 0.0,
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Float => 0f,

            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Int64 or
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Int32 or
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Sfixed64 or
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Sfixed32 or
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Sint64 or
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Sint32 => 0L,

            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Uint64 or
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Fixed64 or
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Uint32 or
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Fixed32 => 0UL,

            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Bool => false,

            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.String or
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Bytes => string.Empty,

            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Enum =>
                field.Enum != null && field.Enum.Values.TryGetValue(0, out var name)
                    ? name
                    : (object)0L,

            _ => 0L
        };
    }

    /// <summary>
    /// Reads elements back to back until the payload end, and a truncated element stops the run
    /// with the elements read so far returned. For example, an int32 payload 03 8E 02 gives 3, then
    /// 0x0E + (0x02 &lt;&lt; 7) = 270.
    /// </summary>
    private static List<object?> DecodePacked(
        FieldDesc field,
        byte[] buffer,
        int start,
        int end)
    {
        var values = new List<object?>();
        var position = start;

        while (position < end)
        {
            switch (field.Type)
            {
                case Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Double or
                     Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Fixed64 or
                     Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Sfixed64:
                {
                    if (!TryReadFixed64(buffer, ref position, end, out var raw)) return values;
                    values.Add(DecodeFixed64(field, raw));
                    continue;
                }
                case Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Float or
                     Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Fixed32 or
                     Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Sfixed32:
                {
                    if (!TryReadFixed32(buffer, ref position, end, out var raw)) return values;
                    values.Add(DecodeFixed32(field, raw));
                    continue;
                }
                // Every remaining packable type is a varint, including bool and enum.
                default:
                {
                    if (!TryReadVarint(buffer, ref position, end, out var raw)) return values;
                    values.Add(DecodeVarint(field, raw));
                    continue;
                }
            }
        }

        return values;
    }

    /// <summary>
    /// Int32 keeps only the low 32 bits before sign extension, so a negative int32 sent as the
    /// ten-byte varint 0xFFFFFFFFFFFFFFFF becomes -1L. Uint32 likewise drops the upper bits.
    /// </summary>
    private static object DecodeVarint(FieldDesc field, ulong raw)
    {
        // Enums map to their declared name when the number is listed, and otherwise to the number
        // as a long; for example, 7 with no name for 7 yields 7L. Unlisted types fall through to a
        // signed long.
        return field.Type switch
        {
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Int64 => unchecked((long)raw),
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Uint64 => raw,
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Int32 => (long)unchecked((int)raw),
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Uint32 => (ulong)unchecked((uint)raw),
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Sint32 => (long)ZigZag32(raw),
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Sint64 => ZigZag64(raw),
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Bool => raw != 0,
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Enum =>
                field.Enum != null && field.Enum.Values.TryGetValue(unchecked((int)raw), out var name)
                    ? name
                    : (object)(long)unchecked((int)raw),
            _ => unchecked((long)raw)
        };
    }

    /// <summary>
    /// Reinterprets the eight bytes: Double by bit pattern, Sfixed64 as signed, and Fixed64 or
    /// anything else stays ulong.
    /// </summary>
    private static object DecodeFixed64(FieldDesc field, ulong raw)
    {
        return field.Type switch
        {
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Double =>
                (object)BitConverter.Int64BitsToDouble(unchecked((long)raw)),
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Sfixed64 => unchecked((long)raw),
            _ => raw
        };
    }

    /// <summary>
    /// Float is reinterpreted by bit pattern, Sfixed32 is sign-extended to long, and everything
    /// else is widened to ulong.
    /// </summary>
    private static object DecodeFixed32(FieldDesc field, uint raw)
    {
        return field.Type switch
        {
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Float =>
                (object)BitConverter.Int32BitsToSingle(unchecked((int)raw)),
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Sfixed32 => (long)unchecked((int)raw),
            _ => (ulong)raw
        };
    }

    /// <summary>
    /// Types allowed in packed encoding, which are every scalar except string and bytes; messages
    /// and groups are excluded.
    /// </summary>
    private static bool IsPackable(
        Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type type)
    {
        return type is
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Enum or
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Int32 or
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Int64 or
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Uint32 or
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Uint64 or
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Sint32 or
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Sint64 or
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Bool or
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Double or
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Float or
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Fixed64 or
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Fixed32 or
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Sfixed32 or
            Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type.Sfixed64;
    }

    /// <summary>
    /// ZigZag maps 0, 1, 2, 3 to 0, -1, 1, -2 by shifting out the low bit and flipping all bits
    /// when it was set. For example, 3 gives (3 &gt;&gt; 1) = 1, then 1 ^ -1 = -2.
    /// </summary>
    private static long ZigZag64(ulong value)
    {
        unchecked
        {
            return (long)(value >> 1) ^ -(long)(value & 1UL);
        }
    }

    /// <summary>
    /// Same mapping applied to the low 32 bits only, matching the sint32 encoding.
    /// </summary>
    private static int ZigZag32(ulong value)
    {
        unchecked
        {
            var small = (uint)value;

            return (int)(small >> 1) ^ -(int)(small & 1U);
        }
    }

    /// <summary>
    /// Base-128 little-endian: each byte adds its low 7 bits at the next shift, and a clear high
    /// bit ends the number; for example, AC 02 gives 0x2C + (0x02 &lt;&lt; 7) = 300. A number
    /// longer than ten bytes, or one cut off at end, returns false with position already advanced,
    /// so callers stop on failure.
    /// </summary>
    private static bool TryReadVarint(
        byte[] buffer,
        ref int position,
        int end,
        out ulong value)
    {
        value = 0;

        var shift = 0;

        while (position < end)
        {
            var b = buffer[position++];
            value |= (ulong)(b & 0x7F) << shift;

            if ((b & 0x80) == 0)
                return true;

            shift += 7;

            // After a tenth continuing byte, shift reaches 70, past the 64-bit width.
            if (shift > 63)
                break;
        }

        return false;
    }

    /// <summary>
    /// Reads eight little-endian bytes. On a short buffer it returns false without moving position.
    /// </summary>
    private static bool TryReadFixed64(
        byte[] buffer,
        ref int position,
        int end,
        out ulong value)
    {
        value = 0;

        if (end - position < 8)
            return false;

        value = BinaryPrimitives.ReadUInt64LittleEndian(
            buffer.AsSpan(position, 8));

        position += 8;
        return true;
    }

    /// <summary>
    /// Reads four little-endian bytes, with the same short-buffer behaviour as the 64-bit reader.
    /// </summary>
    private static bool TryReadFixed32(
        byte[] buffer,
        ref int position,
        int end,
        out uint value)
    {
        value = 0;

        if (end - position < 4)
            return false;

        value = BinaryPrimitives.ReadUInt32LittleEndian(
            buffer.AsSpan(position, 4));

        position += 4;
        return true;
    }

    /// <summary>
    /// Starts just after a start-group tag and walks the following tags, skipping each value by its
    /// wire type and counting nested starts and ends. It returns the position after the matching
    /// end-group tag; field numbers are not compared. A malformed or truncated value returns end,
    /// which makes the caller's loop finish.
    /// </summary>
    private static int SkipGroup(
        byte[] buffer,
        int position,
        int end)
    {
        var groupDepth = 1;

        while (position < end && groupDepth > 0)
        {
            if (!TryReadVarint(buffer, ref position, end, out var key))
                return end;

            var wireType = (int)(key & 7UL);

            switch (wireType)
            {
                case 0:
                    if (!TryReadVarint(buffer, ref position, end, out _))
                        return end;
                    break;
                case 1:
                    if (end - position < 8)
                        return end;
                    position += 8;
                    break;
                case 2:
                    if (!TryReadVarint(buffer, ref position, end, out var length) ||
                        length > int.MaxValue ||
                        position + (long)length > end)
                    {
                        return end;
                    }

                    // The checks above keep length within int range and the new position within
                    // end.
                    position += (int)length;
                    break;
                case 3:
                    groupDepth++;
                    break;
                case 4:
                    groupDepth--;
                    break;
                case 5:
                    if (end - position < 4)
                        return end;
                    position += 4;
                    break;
                default:
                    return end;
            }
        }

        return position;
    }
}
