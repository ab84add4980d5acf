/*
 * Small items placed straight into list and combo boxes: a profile in the profile menu and a
 * bookmark folder in the folder pickers. FolderChoice has no item template, so its ToString gives
 * the text the box shows; an empty Id stands for the root or for all folders.
 */
namespace QualeVia.App;

/// <summary>个人资料菜单中的一项。</summary>
public sealed record ProfileRow(string Name, bool IsActive);

/// <summary>书签文件夹选择项。</summary>
public sealed record FolderChoice(string Id, string Name)
{
    public override string ToString() => Name;
}
