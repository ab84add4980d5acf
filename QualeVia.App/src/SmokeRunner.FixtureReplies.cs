/*
 * Serves one connection of the local fixture server. It reads one HTTP request from the client's
 * stream, stores the path in the shared fixtureLog, picks a fixed JSON reply by path and writes it
 * back with headers. Push bodies go to HandlePush, and every other reply is a literal. The client
 * is disposed after a single reply.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace QualeVia.App;

public static partial class SmokeRunner
{
    private static async Task ProcessFixtureClientAsync(TcpClient client)
    {
        try
        {
            await using var stream = client.GetStream();
            var (_, path, body) = await ReadHttpRequestAsync(stream).ConfigureAwait(false);
            // Set for every request, including unknown paths, before the reply is chosen.
            fixtureLog.LastRequestPath = path;
            // Login, me, push and logout must match the whole path, so any query string on them
            // falls through to 404. Pull matches by prefix and then by query text, checking
            // extensions before bookmarks: "/api/sync/v3/pull?scopes=bookmarks" gets the bookmarks
            // reply, and any other pull gets settings.
            var (status, responseJson) = path switch
            {
                "/api/auth/login" => ("200 OK", """
                    {"token":"smoke-token","user":{"id":"u1","email":"smoke@example.com","displayName":"Smoke"}}
                    """),
                "/api/auth/me" => ("200 OK", """
                    {"user":{"id":"u1","email":"smoke@example.com","displayName":"Smoke"}}
                    """),
                _ when path.StartsWith("/api/sync/v3/pull", StringComparison.Ordinal) =>
                    ("200 OK", path.Contains("scopes=extensions", StringComparison.Ordinal)
                        ? $$$"""
                            {"ok":true,"proActive":false,"scopes":{"extensions":{"version":5,"encryptionMode":"none","updatedAt":{{{RemoteExtensionsUpdatedAt}}},"payload":{{{remoteExtensionsPayload}}}}},"remoteDevices":[]}
                            """
                        : path.Contains("scopes=bookmarks", StringComparison.Ordinal)
                            ? """
                                {"ok":true,"proActive":false,"scopes":{"bookmarks":{"version":1,"encryptionMode":"none","updatedAt":1700000000000,"payload":{"version":3,"folders":[],"items":[{"id":"remote-b1","url":"https://remote.test/","title":"Remote","createdAt":1700000000000,"updatedAt":1700000000000,"isPinnedToStartPage":false,"sortOrder":0}],"tombstones":[]}}},"remoteDevices":[]}
                                """
                            : """
                                {"ok":true,"proActive":false,"scopes":{"settings":{"version":2,"encryptionMode":"none","updatedAt":1700000000000,"payload":{"adBlockEnabled":false,"searchEngine":"Baidu","updatedAt":1699999999000}}},"remoteDevices":[]}
                                """),
                "/api/sync/v3/push" => HandlePush(body!, fixtureLog),
                "/api/auth/logout" => ("200 OK", """{"ok":true}"""),
                _ => ("404 Not Found", "{}")
            };
            // Content-Length counts UTF-8 bytes, the same encoding used to send, so non-ASCII text
            // still gets the right length.
            var response =
                $"HTTP/1.1 {status}\r\nContent-Type: application/json\r\nContent-Length: {Encoding.UTF8.GetByteCount(responseJson)}\r\nConnection: close\r\n\r\n{responseJson}";
            await stream.WriteAsync(Encoding.UTF8.GetBytes(response)).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }
        catch (IOException)
        {
            // Client may disconnect after response; ignore.
        }
        finally
        {
            // Runs after both a normal reply and a swallowed IOException. Any other exception
            // still propagates after disposal.
            client.Dispose();
        }
    }
}
