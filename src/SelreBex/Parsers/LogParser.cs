using System.Text.RegularExpressions;

namespace SelreBex.Parsers
{
    public static partial class LogParser
    {
        // === jump to another target ===
        [GeneratedRegex(@"selected\s+point\s+(?<target>[A-Za-z0-9_\-]+)\s+as\s+their\s+destination", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
        public static partial Regex JumpToTargetRegex();

        // === fatal collision of a vehicle (also accepts the "ocurred" spelling) ===
        [GeneratedRegex(@"Fatal\s+Collision\s+occ?ur+ed\s+for\s+vehicle\s+(?<vehicle>[^\s\[]+).*?Part:\s*(?<part>[^,\]]+).*?Zone:\s*(?<zone>[^,\]]+).*?PlayerPilot:\s*(?<pilot>[01])", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
        public static partial Regex FatalCollisionRegex();

        // === shard id after "shard_id", "shardid" or "shard id" ===
        [GeneratedRegex(@"shard(?:_?id|\s+id)\s*[:=\[]\s*['""]?([A-Za-z0-9][A-Za-z0-9_\-\.]{3,})['""]?", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
        public static partial Regex ShardIdRegex();

        // === id following "to" (e.g. to ['abcd.01']) ===
        [GeneratedRegex(@"\bto\s+\[?['""]?([A-Za-z0-9][A-Za-z0-9_\-\.]{3,})['""]?\]?", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
        public static partial Regex ToTargetIdRegex();
    }
}
