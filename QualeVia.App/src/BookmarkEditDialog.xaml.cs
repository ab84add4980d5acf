/*
 * Edits one bookmark's title, folder and home-favourite flag; the URL is shown read-only because
 * the caller updates the bookmark by URL. Save and Delete both close with DialogResult true, and
 * DeleteRequested tells them apart.
 */
using System.Windows;
using QualeVia.Core.Storage;

namespace QualeVia.App;

/// <summary>Themed bookmark editor used from the library sheet.</summary>
public partial class BookmarkEditDialog : Window
{
    public BookmarkEditDialog(Bookmark bookmark, IReadOnlyList<BookmarkFolder> folders)
    {
        InitializeComponent();
        TitleBox.Text = bookmark.Title;
        UrlText.Text = bookmark.Url;
        FavoriteBox.IsChecked = bookmark.IsFavorite;
        // The empty id stands for the bookmark bar, listed first as in the star flyout.
        FolderBox.Items.Add(new BookmarkFolder { Id = string.Empty, Name = "书签栏" });
        foreach (var folder in folders) FolderBox.Items.Add(folder);
        FolderBox.SelectedItem = FolderBox.Items.Cast<BookmarkFolder>()
            .FirstOrDefault(folder => folder.Id == bookmark.FolderId) ?? FolderBox.Items[0];
        Loaded += (_, _) => { TitleBox.Focus(); TitleBox.SelectAll(); };
    }

    public bool DeleteRequested { get; private set; }

    public string BookmarkTitle => TitleBox.Text.Trim();

    public string FolderId => (FolderBox.SelectedItem as BookmarkFolder)?.Id ?? string.Empty;

    public bool IsFavorite => FavoriteBox.IsChecked == true;

    private void OnSave(object sender, RoutedEventArgs e) => DialogResult = true;

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        DeleteRequested = true;
        DialogResult = true;
    }
}
