/*
 * The smoke run's helpers: two loopback fixture servers (the account and sync fixture, whose
 * connections ProcessFixtureClientAsync serves, and a download server that answers every request
 * with an attachment), the HTTP request reader they share, the push rules of the sync fixture, the
 * poll-until wait, screenshots, and the fixture files the run writes (zip entries, a wallpaper PNG
 * and an article page). The servers accept connections on the thread pool until their listener
 * is stopped.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QualeVia.Core.Models;

namespace QualeVia.App;

public static partial class SmokeRunner
{
    /// <summary>Time stamp of the fixture's remote extension record and of its conflict reply.</summary>
    private const long RemoteExtensionsUpdatedAt = 1_700_000_001_000L;

    /// <summary>
    /// What the fixture server saw and holds; written from thread-pool connections and read on
    /// the UI thread, so every member goes through one lock.
    /// </summary>
    private sealed class FixtureLog
    {
        private readonly object _gate = new();
        private string _lastRequestPath = string.Empty;
        private string _lastPushBody = string.Empty;
        private int _extensionsVersion = 6;

        /// <summary>Path of the latest request of any kind.</summary>
        public string LastRequestPath
        {
            get { lock (_gate) return _lastRequestPath; }
            set { lock (_gate) _lastRequestPath = value; }
        }

        public string LastPushBody
        {
            get { lock (_gate) return _lastPushBody; }
            set { lock (_gate) _lastPushBody = value; }
        }

        /// <summary>The server's extensions version; a push must name it as its base.</summary>
        public int ExtensionsVersion
        {
            get { lock (_gate) return _extensionsVersion; }
            set { lock (_gate) _extensionsVersion = value; }
        }
    }

    /// <summary>The log of the fixture server started last; StartAuthServer replaces it.</summary>
    private static volatile FixtureLog fixtureLog = new();

    /// <summary>
    /// The extensions payload the fixture holds: one disabled record named Remote Only, with the
    /// fingerprint a local install of the same name and version gets.
    /// </summary>
    private static readonly string remoteExtensionsPayload = JsonSerializer.Serialize(new
    {
        extensions = new[]
        {
            new
            {
                id = new string('e', 32), name = "Remote Only", version = "1.0.0", source = "unpacked",
                enabled = false, hostAccess = "on_all_sites",
                fingerprint = ExtensionPolicy.Fingerprint("Remote Only", "1.0.0"),
                installedAt = RemoteExtensionsUpdatedAt,
                updatedAt = RemoteExtensionsUpdatedAt,
            },
        },
        tombstones = Array.Empty<object>(),
        updatedAt = RemoteExtensionsUpdatedAt,
    });

    private static TcpListener StartAuthServer(out int port) => StartAuthServer(out port, out _);

    /// <summary>
    /// Starts the account and sync fixture on a free loopback port with a fresh log; the caller
    /// stops the returned listener, which ends the accept loop.
    /// </summary>
    private static TcpListener StartAuthServer(out int port, out FixtureLog fixture)
    {
        fixture = new FixtureLog();
        fixtureLog = fixture;
        return StartLoopbackServer(ProcessFixtureClientAsync, out port);
    }

    /// <summary>
    /// Starts a loopback server that answers every request with <paramref name="payload"/> as an
    /// attachment, so WebView2 saves it rather than showing it.
    /// </summary>
    private static TcpListener StartDownloadServer(byte[] payload, out int port) =>
        StartLoopbackServer(client => ServeDownloadAsync(client, payload), out port);

    private static TcpListener StartLoopbackServer(Func<TcpClient, Task> serve, out int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync(listener, serve);
        return listener;
    }

    private static async Task AcceptLoopAsync(TcpListener listener, Func<TcpClient, Task> serve)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch (Exception error) when (error is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                // Stop() ends a pending accept with one of these; the loop ends with the listener.
                return;
            }
            _ = Task.Run(() => serve(client));
        }
    }

    private static async Task ServeDownloadAsync(TcpClient client, byte[] payload)
    {
        try
        {
            await using var stream = client.GetStream();
            await ReadHttpRequestAsync(stream).ConfigureAwait(false);
            var head =
                $"HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Disposition: attachment; filename=\"smoke-download.txt\"\r\nContent-Length: {payload.Length}\r\nConnection: close\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head)).ConfigureAwait(false);
            await stream.WriteAsync(payload).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }
        catch (IOException)
        {
            // The browser may drop the connection once it has the headers; ignore.
        }
        finally
        {
            client.Dispose();
        }
    }

    /// <summary>
    /// Reads one HTTP/1.1 request: the request line, the headers up to the blank line, then as many
    /// body bytes as Content-Length names, decoded as UTF-8. Body is null when the request has none.
    /// A connection closed early throws EndOfStreamException.
    /// </summary>
    private static async Task<(string Method, string Path, string? Body)> ReadHttpRequestAsync(Stream stream)
    {
        var received = new List<byte>();
        var chunk = new byte[4096];
        var headerEnd = -1;
        while (headerEnd < 0)
        {
            var read = await stream.ReadAsync(chunk).ConfigureAwait(false);
            if (read == 0) throw new EndOfStreamException("connection closed inside the request headers");
            var searchFrom = Math.Max(0, received.Count - 3);
            received.AddRange(chunk.AsSpan(0, read).ToArray());
            for (var i = searchFrom; i + 3 < received.Count; i++)
            {
                if (received[i] == '\r' && received[i + 1] == '\n' && received[i + 2] == '\r' && received[i + 3] == '\n')
                {
                    headerEnd = i;
                    break;
                }
            }
        }

        var lines = Encoding.ASCII.GetString(received.GetRange(0, headerEnd).ToArray()).Split("\r\n");
        var requestLine = lines[0].Split(' ');
        var method = requestLine[0];
        var path = requestLine.Length > 1 ? requestLine[1] : "/";
        var contentLength = 0;
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon > 0 && line[..colon].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
            {
                contentLength = int.Parse(line[(colon + 1)..].Trim());
            }
        }
        if (contentLength <= 0) return (method, path, null);

        var body = received.Skip(headerEnd + 4).Take(contentLength).ToList();
        while (body.Count < contentLength)
        {
            var read = await stream.ReadAsync(chunk.AsMemory(0, Math.Min(chunk.Length, contentLength - body.Count))).ConfigureAwait(false);
            if (read == 0) throw new EndOfStreamException("connection closed inside the request body");
            body.AddRange(chunk.AsSpan(0, read).ToArray());
        }
        return (method, path, Encoding.UTF8.GetString(body.ToArray()));
    }

    /// <summary>
    /// Applies one push to the fixture. Every scope is accepted one version above its base, except
    /// that the extensions scope must name the fixture's current version: otherwise the reply is a
    /// 409 carrying that version and the fixture's payload, and an accepted extensions push moves
    /// the version on.
    /// </summary>
    private static (string Status, string Json) HandlePush(string body, FixtureLog log)
    {
        log.LastPushBody = body;
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(body);
        }
        catch (JsonException)
        {
            return ("400 Bad Request", """{"error":"推送内容不是有效的 JSON"}""");
        }
        using (document)
        {
            if (!document.RootElement.TryGetProperty("scopes", out var scopes) || scopes.ValueKind != JsonValueKind.Object)
                return ("400 Bad Request", """{"error":"推送缺少 scopes"}""");
            var applied = new Dictionary<string, object>();
            foreach (var scope in scopes.EnumerateObject())
            {
                var baseVersion = scope.Value.ValueKind == JsonValueKind.Object
                                  && scope.Value.TryGetProperty("baseVersion", out var baseElement)
                                  && baseElement.TryGetInt32(out var parsed) ? parsed : 0;
                if (scope.Name == "extensions")
                {
                    var current = log.ExtensionsVersion;
                    if (baseVersion != current)
                    {
                        return ("409 Conflict", $$"""
                            {"conflicts":[{"scope":"extensions","currentVersion":{{current}},"updatedAt":{{RemoteExtensionsUpdatedAt}},"currentPayload":{{remoteExtensionsPayload}}}]}
                            """);
                    }
                    log.ExtensionsVersion = baseVersion + 1;
                }
                applied[scope.Name] = new { version = baseVersion + 1 };
            }
            return ("200 OK", JsonSerializer.Serialize(new { ok = true, appliedScopes = applied }));
        }
    }

    /// <summary>
    /// Checks <paramref name="condition"/> about every 100 ms on the caller's context; true as soon
    /// as it holds, false once <paramref name="timeoutMs"/> has passed without it.
    /// </summary>
    private static async Task<bool> WaitUntilAsync(Func<bool> condition, int timeoutMs)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            if (condition()) return true;
            if (clock.ElapsedMilliseconds >= timeoutMs) return false;
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Saves the window's screen pixels as a PNG. A failed capture only leaves the file out, since
    /// one throw would end the whole run.
    /// </summary>
    private static void CaptureWindow(Window window, string path)
    {
        if (!ScreenCapture.TryCaptureWindow(window, path))
            Debug.WriteLine($"smoke: window capture failed for {path}");
    }

    private static void WriteZipEntry(ZipArchive archive, string entryName, string content)
    {
        var entry = archive.CreateEntry(entryName);
        using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
        writer.Write(content);
    }

    /// <summary>Draws a 640 × 360 diagonal gradient and saves it as a PNG.</summary>
    private static void WriteWallpaperFixture(string path)
    {
        const int width = 640;
        const int height = 360;
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            var brush = new LinearGradientBrush(
                Color.FromRgb(0x2E, 0x6F, 0x9E), Color.FromRgb(0xF2, 0xB7, 0x6B), new Point(0, 0), new Point(1, 1));
            context.DrawRectangle(brush, null, new Rect(0, 0, width, height));
        }
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        ScreenCapture.SavePng(bitmap, path);
    }

    /// <summary>
    /// A long Chinese article for the reader, capture and scroll checks. Its pixel and script come
    /// from adnxs.com, a host in assets/rules/android-network.json, so loading it blocks requests.
    /// </summary>
    private const string ArticleFixture = """
        <!DOCTYPE html>
        <html lang="zh-CN">
        <head>
        <meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1">
        <title>慢读时代：我们如何在网上浏览长文章</title>
        <style>
          body { max-width: 720px; margin: 40px auto; padding: 0 24px; font: 18px/1.8 "Microsoft YaHei", sans-serif; color: #222; }
          h1 { font-size: 30px; line-height: 1.4; }
          .byline { color: #777; font-size: 14px; }
          .ad { display: block; margin: 24px 0; border: 1px dashed #bbb; min-height: 90px; }
        </style>
        <script async src="https://adnxs.com/ttj?id=qualevia-smoke"></script>
        </head>
        <body>
        <article>
        <h1>慢读时代：我们如何在网上浏览长文章</h1>
        <p class="byline">本报记者　林知远　｜　阅读约 8 分钟</p>
        <p>清晨七点，地铁车厢里几乎每个人都低着头。有人在刷短视频，有人在回工作消息，也有人把一篇几千字的长文章从头读到尾。过去十年，我们在网上浏览信息的方式变了很多次，但真正能让人安静读完的文字，依然有它的位置。</p>
        <p>一家出版机构去年做过一次调查：在受访的两千名读者中，超过六成的人表示自己每周至少会在手机或电脑上读完一篇长文章，而他们最常抱怨的，并不是文章太长，而是页面太乱——弹窗、横幅、自动播放的视频，把正文挤到了角落里。</p>
        <img class="ad" src="https://ib.adnxs.com/px?id=qualevia-smoke&amp;t=2" alt="广告">
        <h2>被打断的阅读</h2>
        <p>心理学研究者常用“注意力残留”来描述这样一种现象：当我们从一件事切换到另一件事时，注意力并不会立刻全部跟过去，总有一部分还停留在上一件事上。读一篇文章时被广告打断一次，回到正文往往需要十几秒才能重新进入状态。</p>
        <p>这也解释了为什么越来越多的浏览器提供“阅读模式”。它把页面上与正文无关的部分拿掉，只留下标题、作者和段落，再配上合适的字号与行距。对很多读者来说，这个按钮比任何推荐算法都更能帮助他们把文章读完。</p>
        <p>一位在出版社工作了二十年的编辑告诉记者，她如今审读电子稿件时，几乎总是先打开阅读模式，再把字号调大一档。“纸面上的版式是设计过的，网页上的版式却常常是为了让人多点几下。阅读模式让我重新拿回了节奏。”</p>
        <h2>存下来，慢慢读</h2>
        <p>另一个被反复提到的习惯是“先存后读”。午休时看到一篇好文章，来不及细读，就先存进阅读列表，等到晚上再打开。离线保存还有一个好处：即使原网页后来改版甚至下线，存下来的那一份依然完整。</p>
        <p>不少读者也开始有意识地整理自己的书签和阅读清单。有人按主题分文件夹，有人只留下真正读过并且愿意再读的文章。一位大学教师说，她每个学期结束时都会清理一次阅读列表，“删掉的那些，其实就是当初被标题吸引、却并不真正需要的东西”。</p>
        <p>在多台设备之间同步阅读进度，也成了许多人的日常需求。在公司电脑上读到一半的文章，回家后在平板上接着读，中间不需要再去翻找链接。这类细小的便利，往往决定了一个人是否愿意继续在网上读长文章。</p>
        <h2>安静的网页</h2>
        <p>拦截广告和跟踪脚本的工具，这几年也从少数技术爱好者的选择变成了许多普通用户的默认设置。支持者认为，它让网页加载更快、更省流量，也减少了个人信息被收集的机会；反对者则担心，依靠广告收入的内容创作者会因此受到影响。</p>
        <p>一些网站开始尝试新的做法：减少干扰性的广告位，提供付费订阅或打赏入口，或者在文章末尾集中放置推广内容。对读者而言，一个安静、清楚、能够专心浏览的页面，本身就是最好的邀请。</p>
        <p>也有读者选择了更简单的办法：给自己定一个固定的阅读时间。每天睡前半小时，关掉消息提醒，只打开一篇事先存好的文章。他们说，真正改变习惯的不是某个工具，而是愿意为一段完整的文字留出时间。</p>
        <p>图书馆员则提醒，网上浏览的便利不应取代对来源的判断。读完一篇文章后，不妨看看作者是谁、引用的数据从哪里来、发表的时间是否已经过去很久。慢一点读，也意味着多想一步。</p>
        <p>回到那节地铁车厢。列车到站，读完长文章的那位乘客收起手机，抬头看了一眼窗外。也许她明天还会再读一篇，也许不会。但至少在这二十分钟里，她的注意力属于她自己。</p>
        </article>
        </body>
        </html>
        """;
}
