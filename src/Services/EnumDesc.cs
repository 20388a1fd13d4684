/*
 * Pairs an enum's full name with a mutable table mapping numeric values to names.
 */
using System.Collections.Generic;

namespace dorvonix.Services;

public sealed class EnumDesc
{
    public string FullName { get; }

    public Dictionary<int, string> Values { get; } = new();

    public EnumDesc(string fullName)
    {
        FullName = fullName;
    }
}
