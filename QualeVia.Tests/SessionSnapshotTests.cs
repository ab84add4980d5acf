/*
 * The session file: a snapshot is cleaned by Sanitized, written and read back through JsonStore.
 */
using QualeVia.Core.Models;
using QualeVia.Core.Storage;

namespace QualeVia.Tests;

/// <summary>
/// Round-trips snapshots through a temporary file and checks what Sanitized repairs before saving
/// and after loading.
/// </summary>
public sealed class SessionSnapshotTests
{
    [Fact]
    public void SessionIsSavedAndRestoredWithItsLimits()
    {
        // A fresh GUID keeps the file unique to this run, and the finally block deletes it even
        // when an assertion fails.
        var path = Path.Combine(Path.GetTempPath(), "qv-session-" + Guid.NewGuid().ToString("N") + ".json");
        // Every part is out of range somewhere: a blank-URL tab, zoom 0 and 9, a NaN scroll, panes
        // 5 and 7, an index past the kept tabs, and sixteen closed tabs, one of them with an empty
        // URL.
        var snapshot = new SessionSnapshot
        {
            Tabs =
            [
                new TabSnapshot { Url = " ", Title = "blank" },
                new TabSnapshot { Url = "https://a.org/", Title = "A", IsPinned = true, Zoom = 0, ScrollY = double.NaN, Pane = 5, ProfileName = "工作" },
                new TabSnapshot { Url = "https://b.org/", Zoom = 9, ScrollY = 260, Pane = 1 },
            ],
            ActiveIndex = 2,
            SplitEnabled = true,
            ActivePane = 7,
            // A minimized window reports infinite bounds, which JSON cannot hold.
            Window = new WindowSnapshot { Left = double.PositiveInfinity, Top = 10, Width = 1200, Height = double.NaN, Maximized = true },
            ClosedTabs = Enumerable.Range(0, 15).Select(i => new ClosedTabSnapshot { Url = $"https://c.org/{i}" })
                .Prepend(new ClosedTabSnapshot { Url = "" }).ToList(),
        };
        try
        {
            // Sanitized runs before Save so no NaN or infinity reaches the serializer, and it runs
            // again after Load.
            JsonStore.Save(path, snapshot.Sanitized());
            Assert.Contains("\"closedTabs\"", File.ReadAllText(path));
            var restored = JsonStore.Load<SessionSnapshot>(path)!.Sanitized();

            // Dropping the blank tab moves b.org to index 1, which is where ActiveIndex 2 ends up.
            Assert.Equal(["https://a.org/", "https://b.org/"], restored.Tabs.Select(tab => tab.Url));
            Assert.Equal(1, restored.ActiveIndex);
            Assert.Equal(0, restored.ActivePane);
            Assert.True(restored.SplitEnabled);
            var (a, b) = (restored.Tabs[0], restored.Tabs[1]);
            // Zoom 0 becomes 1.0, the NaN scroll becomes 0 and the invalid pane 5 becomes -1,
            // while the pinned flag and the Chinese profile name survive.
            Assert.Equal((1.0, 0d, -1, "工作", true), (a.Zoom, a.ScrollY, a.Pane, a.ProfileName, a.IsPinned));
            // Zoom 9 is cut to 3.0, and scroll 260 and pane 1 are valid, so they are kept.
            Assert.Equal((3.0, 260d, 1), (b.Zoom, b.ScrollY, b.Pane));
            // The infinite Left comes back null and the NaN Height comes back as 0.
            Assert.Equal((null, 10d, 1200d, 0d, true),
                (restored.Window.Left, restored.Window.Top, restored.Window.Width, restored.Window.Height, restored.Window.Maximized));
            // The empty-URL entry is dropped and the rest are cut to ClosedTabLimit, with c.org/0
            // kept at the front.
            Assert.Equal(SessionSnapshot.ClosedTabLimit, restored.ClosedTabs.Count);
            Assert.Equal("https://c.org/0", restored.ClosedTabs[0].Url);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void OldOrBrokenSessionFilesStillRestore()
    {
        var path = Path.Combine(Path.GetTempPath(), "qv-session-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            // A file written before zoom was stored, with nulls where lists and the window belong.
            File.WriteAllText(path, """{"tabs":[{"url":"https://a.org"},null],"activeIndex":9,"window":null,"closedTabs":null}""");
            // The null tab entry is dropped, the missing zoom reads as 1.0, activeIndex 9 is
            // pulled back to 0, and the null window and list become usable defaults.
            var restored = JsonStore.Load<SessionSnapshot>(path)!.Sanitized();
            Assert.Equal(1.0, Assert.Single(restored.Tabs).Zoom);
            Assert.Equal(0, restored.ActiveIndex);
            Assert.NotNull(restored.Window);
            Assert.Empty(restored.ClosedTabs);

            File.WriteAllText(path, "{not json");
            // A file that is not JSON makes Load return null rather than throw.
            Assert.Null(JsonStore.Load<SessionSnapshot>(path));
            // With no tabs at all, an ActiveIndex of 3 is still sanitized without failing.
            Assert.Empty(new SessionSnapshot { ActiveIndex = 3 }.Sanitized().Tabs);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
