/*
 * Cleans text and splits it into speech chunks in one pass. Clean flattens line breaks and strips
 * links, markdown symbols and bullets. A regex then splits after sentence punctuation. The first
 * sentence is capped at 100 chars, and later sentences are packed together up to maxChars.
 * Over-long sentences are cut by SplitLong, which uses FindSplit to prefer a space or punctuation
 * break.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace dorvonix.Services.Ai;

public static class SpeechTextChunker
{
    private const int DefaultMaxChars = 180;
    private const int FirstChunkMaxChars = 100;
    /// <summary>
    /// Break points before this index are not used, so a cut never leaves a tiny leading part.
    /// </summary>
    private const int MinLongPart = 40;

    // Split generated prose at sentence boundaries before it reaches TTS. The
    // first chunk is intentionally short so the voice can begin promptly and
    // leave enough runway for the remaining chunks to synthesize.
    public static IReadOnlyList<string> Split(string? text, int maxChars = DefaultMaxChars)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        string cleaned = Clean(text);
        if (cleaned.Length == 0)
        {
            return [];
        }

        // The lookbehind keeps the punctuation on its sentence and splits only on the whitespace
        // after it.
        var sentences = Regex.Split(cleaned, @"(?<=[.!?])\s+")
            .Select(value => value.Trim())
            .Where(value => value.Length > 0)
            .ToList();
        if (sentences.Count == 0)
        {
            return [cleaned];
        }

        var chunks = new List<string>();
        var pending = new List<string>(sentences);
        string first = pending[0];
        pending.RemoveAt(0);
        // A 150-char first sentence is cut into pieces; only the first piece goes out alone, and
        // the rest join pending to be packed with later sentences.
        if (first.Length > FirstChunkMaxChars)
        {
            var pieces = SplitLong(first, FirstChunkMaxChars).ToList();
            if (pieces.Count > 0)
            {
                chunks.Add(pieces[0]);
                pending.InsertRange(0, pieces.Skip(1));
            }
        }
        else
        {
            chunks.Add(first);
        }

        var current = new StringBuilder();
        foreach (string sentence in pending)
        {
            // The accumulated text is flushed first so chunks stay in source order.
            if (sentence.Length > maxChars)
            {
                Flush(chunks, current);
                chunks.AddRange(SplitLong(sentence, maxChars));
                continue;
            }

            // The +1 counts the joining space: with 170 chars pending, a 10-char sentence gives
            // 181 > 180, so a new chunk begins.
            if (current.Length > 0 && current.Length + 1 + sentence.Length > maxChars)
            {
                Flush(chunks, current);
            }
            if (current.Length > 0)
            {
                current.Append(' ');
            }
            current.Append(sentence);
        }

        Flush(chunks, current);
        return chunks;
    }

    private static void Flush(List<string> chunks, StringBuilder current)
    {
        string text = current.ToString().Trim();
        if (text.Length > 0)
        {
            chunks.Add(text);
        }
        current.Clear();
    }

    private static IEnumerable<string> SplitLong(string sentence, int maxChars)
    {
        string remaining = sentence.Trim();
        while (remaining.Length > maxChars)
        {
            int split = FindSplit(remaining, maxChars);
            if (split < MinLongPart)
            {
                split = maxChars;
            }

            // With maxChars 100 and a space at index 85, the part is 85 chars, and TrimStart drops
            // that space from the rest.
            string part = remaining[..split].Trim();
            if (part.Length > 0)
            {
                yield return part;
            }
            remaining = remaining[split..].TrimStart();
        }

        if (remaining.Length > 0)
        {
            yield return remaining;
        }
    }

    /// <summary>
    /// Scans backward from the limit down to MinLongPart for a space, comma, colon or semicolon; if
    /// none is found, it cuts hard at the limit.
    /// </summary>
    private static int FindSplit(string text, int maxChars)
    {
        int limit = Math.Min(maxChars, text.Length - 1);
        for (int i = limit; i >= MinLongPart; i--)
        {
            if (text[i] is ' ' or ',' or ':' or ';')
            {
                return i;
            }
        }
        return limit;
    }

    private static string Clean(string text)
    {
        string cleaned = text
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal);
        cleaned = Regex.Replace(cleaned, @"https?://\S+", " ");
        cleaned = Regex.Replace(cleaned, @"[*_`#>]+", " ");
        cleaned = Regex.Replace(cleaned, @"(?m)^\s*[-•]\s*", " ");
        // Collapses the runs of spaces left by the earlier replacements.
        return Regex.Replace(cleaned, @"\s+", " ").Trim();
    }
}
