/*
 * Holds one titled quick-site link; Clone returns a new instance with the same title and address.
 */
namespace QualeVia.Core.Models;

/// <summary>
/// 一个快捷站点。
/// </summary>
public sealed class QuickSite
{
    public string Title { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;

    public QuickSite Clone() => new() { Title = Title, Url = Url };
}
