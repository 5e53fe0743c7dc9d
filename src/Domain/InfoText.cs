namespace CharmCore.Domain
{
    // The name followed by the description in smaller text; empty when
    // there is no description.
    internal static class InfoText
    {
        internal static string Compose(string name, string description)
        {
            // A null or blank description drops the name too and returns empty. The tags are
            // TextMeshPro rich text.
            var text = description?.Trim() ?? string.Empty;
            return text.Length == 0
                ? string.Empty
                : name + "\n<size=80%><color=#FFFFFF>" + text + "</color></size>";
        }
    }
}
