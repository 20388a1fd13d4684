/*
 * Indexes a FileDescriptorSet into lookup tables of messages and enums, keyed by dot-prefixed
 * fully-qualified names, so wire data can be read field by field without generated classes. Build
 * first registers the top-level and nested messages and enums of every file. A second pass then
 * links each message- or enum-typed field to its target descriptor, so it does not matter which
 * file declares a type. Finally Build looks up the telemetry response and request messages: a
 * missing response throws, while a missing request leaves it null.
 */
using Google.Protobuf.Reflection;

namespace dorvonix.Services;

/// <summary>
/// Indexes a FileDescriptorSet (the game's binary embedding of its .proto files) into something a
/// hand-written parser can walk: fully-qualified message names with fields that carry their resolved
/// target type. No compiled message classes.
/// </summary>
public sealed class ProtoSchema
{
    /// <summary>
    /// Keys look like ".pkg.Outer.Inner", the same leading-dot form descriptors use in type_name,
    /// so a field's TypeName is looked up directly.
    /// </summary>
    public Dictionary<string, MessageDesc> Messages { get; } =
        new(StringComparer.Ordinal);

    public Dictionary<string, EnumDesc> Enums { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Null when the descriptors lack the request message, so callers must check it.
    /// </summary>
    public MessageDesc? Request { get; private set; }
    /// <summary>
    /// Never null once Build returns, because Build throws when the response message is missing.
    /// </summary>
    public MessageDesc Response { get; private set; } = null!;

    public static ProtoSchema Build(FileDescriptorSet fds)
    {
        ProtoSchema schema = new();
        foreach (FileDescriptorProto file in fds.File)
        {
            // An empty Syntax means proto2, so this is false for those files and every field of
            // theirs tracks presence.
            bool isProto3 = string.Equals(file.Syntax, "proto3", StringComparison.OrdinalIgnoreCase);
            // Package "sc.x" gives the prefix ".sc.x". Without a package the prefix is empty, so
            // names become ".Name".
            string packagePrefix = string.IsNullOrEmpty(file.Package) ? "" : "." + file.Package;
            foreach (DescriptorProto message in file.MessageType)
            {
                schema.AddMessage(message, packagePrefix, isProto3);
            }

            foreach (EnumDescriptorProto enumeration in file.EnumType)
            {
                schema.AddEnum(enumeration, packagePrefix);
            }
        }

        // Runs only after all files are registered, so a field can point at a type from any file.
        // A name that does not resolve leaves Message or Enum null.
        foreach (MessageDesc message in schema.Messages.Values)
        {
            foreach (FieldDesc field in message.Fields.Values)
            {
                if (field.Type == FieldDescriptorProto.Types.Type.Message)
                {
                    schema.Messages.TryGetValue(field.TypeName, out MessageDesc? target);
                    field.Message = target;
                }
                else if (field.Type == FieldDescriptorProto.Types.Type.Enum)
                {
                    schema.Enums.TryGetValue(field.TypeName, out EnumDesc? target);
                    field.Enum = target;
                }
            }
        }

        // FindMessage adds the leading dot, so these plain names match the stored keys.
        schema.Response = schema.FindMessage(
            "sc.game.telemetry.v1.TelemetryStreamResponse")!;
        schema.Request = schema.FindMessage(
            "sc.game.telemetry.v1.TelemetryStreamRequest");
        if (schema.Response == null)
        {
            throw new InvalidOperationException(
                "TelemetryStreamResponse was not found in the extracted descriptors.");
        }

        return schema;
    }

    /// <summary>
    /// Accepts a name with or without the leading dot, and returns null when the name is absent.
    /// </summary>
    public MessageDesc? FindMessage(string name) =>
        Messages.GetValueOrDefault(name.StartsWith('.') ? name : "." + name);

    /// <summary>
    /// Recurses with its own full name as the prefix, so ".pkg.Outer" registers ".pkg.Outer.Inner"
    /// for a nested type.
    /// </summary>
    private void AddMessage(DescriptorProto proto, string prefix, bool isProto3)
    {
        string fullName = $"{prefix}.{proto.Name}";
        MessageDesc desc = new()
        {
            FullName = fullName,
            Name = proto.Name,
            IsMapEntry = proto.Options?.MapEntry ?? false,
        };
        foreach (FieldDescriptorProto field in proto.Field)
        {
            // Explicit presence holds for all proto2 fields. In proto3 it holds only for message
            // or group fields, optional fields and oneof members; a plain scalar there cannot be
            // told apart from its default.
            bool isMessageOrGroup = field.Type is FieldDescriptorProto.Types.Type.Message or FieldDescriptorProto.Types.Type.Group;
            
            // Keyed by field number because wire data names fields by number. A duplicate number
            // overwrites the earlier entry.
            desc.Fields[field.Number] = new FieldDesc
            {
                Name = field.Name,
                Number = field.Number,
                Type = field.Type,
                TypeName = field.TypeName,
                Repeated = field.Label == FieldDescriptorProto.Types.Label.Repeated,
                HasExplicitPresence = !isProto3 || isMessageOrGroup || field.Proto3Optional || field.HasOneofIndex,
            };
        }

        Messages[fullName] = desc;
        foreach (DescriptorProto nested in proto.NestedType)
        {
            AddMessage(nested, fullName, isProto3);
        }

        foreach (EnumDescriptorProto enumeration in proto.EnumType)
        {
            AddEnum(enumeration, fullName);
        }
    }

    /// <summary>
    /// Maps each number to its name, so aliases that share a number keep the last name listed.
    /// </summary>
    private void AddEnum(EnumDescriptorProto proto, string prefix)
    {
        string fullName = $"{prefix}.{proto.Name}";
        EnumDesc desc = new(fullName);
        foreach (EnumValueDescriptorProto value in proto.Value)
        {
            desc.Values[value.Number] = value.Name;
        }

        Enums[fullName] = desc;
    }
}

public sealed class MessageDesc
{
    public required string FullName { get; init; }
    public string Name { get; init; } = "";
    public Dictionary<int, FieldDesc> Fields { get; } = new();
    public bool IsMapEntry { get; init; }
}

/// <summary>
/// Message and Enum are filled only by Build's second pass and stay null for scalars or unresolved
/// names.
/// </summary>
public sealed class FieldDesc
{
    public required string Name { get; init; }
    public required int Number { get; init; }
    public FieldDescriptorProto.Types.Type Type { get; init; }
    public bool Repeated { get; init; }
    public bool HasExplicitPresence { get; init; }
    public string TypeName { get; init; } = "";
    public MessageDesc? Message { get; set; }
    public EnumDesc? Enum { get; set; }
}
