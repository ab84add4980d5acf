/*
 * Shows a modal one-line prompt: Ask creates it under an owner, OnConfirm closes it only with
 * non-blank text, and Ask then returns the trimmed input or null on cancel or close.
 */
using System.Windows;

namespace QualeVia.App;

/// <summary>Themed single-line input dialog.</summary>
public partial class TextPromptDialog : Window
{
    public TextPromptDialog(string title, string prompt, string initial)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        InputBox.Text = initial;
        Loaded += (_, _) => { InputBox.Focus(); InputBox.SelectAll(); };
    }

    public string? Value => InputBox.Text.Trim();

    /// <summary>Shows the dialog parented to <paramref name="owner"/>; null on cancel.</summary>
    public static string? Ask(Window owner, string title, string prompt, string initial = "")
    {
        var dialog = new TextPromptDialog(title, prompt, initial) { Owner = owner };
        return dialog.ShowDialog() == true ? dialog.Value : null;
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        // Blank or whitespace-only input leaves the dialog open. Setting DialogResult to true
        // closes it.
        if (Value is not { Length: > 0 }) return;
        DialogResult = true;
    }
}
