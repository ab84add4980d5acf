/*
 * Keeps one copy of the app running. TryAcquire creates a named mutex, and only the process that
 * created it starts a background loop that accepts one pipe client at a time and raises
 * ActivationRequested with the trimmed text that client sent. A later launch finds the mutex
 * already exists and calls Forward to write its command line into that pipe. Dispose cancels the
 * loop and releases the mutex.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace QualeVia.App;

/// <summary>
/// 单实例：首个进程持有互斥体并监听命名管道；再次启动时转发内容并退出。
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    private const string MutexName = @"Local\QualeVia.SingleInstance.1";
    private const string PipeName = "QualeVia.Activate.1";

    private Mutex? _mutex;
    private CancellationTokenSource? _cancellation;
    private bool _disposed;

    public bool IsFirstInstance { get; private set; }

    public event Action<string>? ActivationRequested;

    public bool TryAcquire()
    {
        // created is true only when this call made the mutex, so it alone decides which process
        // counts as first.
        _mutex = new Mutex(initiallyOwned: true, MutexName, out var created);
        IsFirstInstance = created;
        if (!created)
        {
            // A process that did not create the mutex drops its handle at once, so it holds
            // nothing.
            _mutex.Dispose();
            _mutex = null;
            return false;
        }

        _cancellation = new CancellationTokenSource();
        _ = Task.Run(() => ListenAsync(_cancellation.Token));
        return true;
    }

    public static bool Forward(string? commandLine)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits at most 1500 ms for the listener; any failure, such as no running copy, makes
            // Forward return false.
            client.Connect(1500);
            using var writer = new StreamWriter(client, new UTF8Encoding(false));
            // Null is sent as empty text, which the listener raises as an empty string.
            writer.Write(commandLine ?? string.Empty);
            writer.Flush();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private async Task ListenAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // An IOException from a broken client just starts a fresh server instance for the next
            // one, while cancellation or disposal ends the loop.
            try
            {
                await using var server = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.In,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                using var reader = new StreamReader(server, Encoding.UTF8);
                var payload = await reader.ReadToEndAsync(token).ConfigureAwait(false);
                // Because of Task.Run and ConfigureAwait(false), handlers run on a thread-pool
                // thread, not the UI thread.
                ActivationRequested?.Invoke(payload.Trim());
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
                break;
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _cancellation?.Cancel();
        _cancellation?.Dispose();
        if (_mutex is not null)
        {
            try
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex; that is ignored so the handle is still disposed.
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }

            _mutex.Dispose();
        }
    }
}
