using System.Text.RegularExpressions;

namespace FenraTro;

// Player-facing form of settlement texts: a project code left in a saved message (older wordings
// say "B04") is shown as the place's name; other text passes through unchanged.
internal static class SettlementNames
{
    static readonly Regex Code = new(@"\bB04\b");
    internal static string Display(string text) => string.IsNullOrEmpty(text) ? text : Code.Replace(text, m => Place(text, m.Index, "bunkhouse"));
    // "inside B04" reads "inside the bunkhouse", "B04 is" at a sentence start "The bunkhouse is",
    // and "The completed B04" keeps its own article.
    static string Place(string text, int at, string name)
    {
        int end = at; while (end > 0 && text[end - 1] == ' ') end--;
        int start = end; while (start > 0 && char.IsLetter(text[start - 1])) start--;
        string word = text.Substring(start, end - start);
        if (word is "the" or "The" or "completed") return name;
        return (end == 0 || ".!?\n".IndexOf(text[end - 1]) >= 0 ? "The " : "the ") + name;
    }
}
