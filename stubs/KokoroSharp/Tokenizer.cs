// Stand-in for KokoroSharp.Processing's tokenizer. There is no phonemiser: each character of the
// text becomes one token.
namespace KokoroSharp.Processing;

public static class Tokenizer
{
    public static int[] Tokenize(string text) => text.Select(character => (int)character).ToArray();
}
