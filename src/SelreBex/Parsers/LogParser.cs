using System.Text.RegularExpressions;

namespace SelreBex.Parsers
{
    public static partial class LogParser
    {
        // === jump to another target ===
        [GeneratedRegex(@"selected\s+point\s+(?<target>[A-Za-z0-9_\-]+)\s+as\s+their\s+destination", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
        public static partial Regex JumpToTargetRegex();

        // === vehicle destroyed (also accepts the "ocurred" spelling) ===
        [GeneratedRegex(@"Fatal\s+Collision\s+occ?ur+ed\s+for\s+vehicle\s+(?<vehicle>[^\s\[]+).*?Part:\s*(?<part>[^,\]]+).*?Zone:\s*(?<zone>[^,\]]+).*?PlayerPilot:\s*(?<pilot>[01])", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
        public static partial Regex VehicleDestroyedRegex();

        // === creation of a shard (vehicle) with its id ===
        [GeneratedRegex(@"shard(?:_?id|\s+id)\s*[:=\[]\s*['""]?([A-Za-z0-9][A-Za-z0-9_\-\.]{3,})['""]?", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
        public static partial Regex ShardCreateRegex();

        // === id following "to" (e.g. to ['abcd.01']) ===
        [GeneratedRegex(@"\bto\s+[\['""]?([A-Za-z0-9][A-Za-z0-9_\-\.]{3,})[\]'""]?", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
        public static partial Regex ToTargetIdRegex();
    }
}
