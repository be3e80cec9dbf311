namespace Plugins.CustomTitle;

/// <summary>
/// The empty last part makes the text end with a line break, so the first rule a user appends
/// starts on its own line.
/// </summary>
internal static class Resource
{
    /// <summary>
    /// The default rules file: comments that explain the columns, no rules.
    /// </summary>
    public static readonly string LocalizedText = string.Join(Environment.NewLine,
        "# Custom title rules, one rule a line, columns separated by tabs:",
        "# process name, title pattern (a regular expression whose first non-empty group is the document path),",
        "# then optional: document pattern (its first non-empty group is the document name), title replacement",
        "# and document replacement (with either, the pattern's matches are replaced by it, e.g. $1).",
        "# Rules in this file are tried before the common rules. Lines starting with # are comments.",
        "");
}
