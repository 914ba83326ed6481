using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ZenmeDex;

/// <summary>
/// TextBox.PlaceholderText is missing from Mono's Windows Forms; the hint text is kept per box so the
/// forms' object initializers compile unchanged. Mono draws no cue banner, so it is stored, not shown.
/// </summary>
public static class TextBoxPlaceholder
{
    static readonly ConditionalWeakTable<TextBox, string> Texts = new();

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Texts.TryGetValue(box, out var text) ? text : "";
            set { Texts.Remove(box); Texts.Add(box, value ?? ""); }
        }
    }
}
