using System.IO.Pipes;
using System.Text.Json;

namespace ChordPlayer.Services;

/// <summary>
/// Keeps one copy of ChordPlayer per user in charge: the first holds a named mutex and listens on a named pipe,
/// and a copy started after it hands its command line over that pipe instead of opening a window of its own.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private static readonly string Name = "ChordPlayer-" + Environment.UserName;
    private static readonly string MutexName = @"Local\" + Name;

    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _stop = new();

    public SingleInstance()
    {
        _mutex = new Mutex(false, MutexName, out var created);
        IsPrimary = created;
    }

    public bool IsPrimary { get; }

    /// <summary>A command line another copy sent. Raised on a worker thread.</summary>
    public event Action<string[]>? ArgumentsReceived;

    /// <summary>Hands a command line to the running copy; false when it doesn't take it.</summary>
    public bool TrySend(string[] args) => Send(args);

    private static bool Send(string[] args)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipe.Connect(3000);
            JsonSerializer.Serialize(pipe, args);
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void StartListening() => _ = Task.Run(ListenAsync);

    private async Task ListenAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(Name, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(_stop.Token);
                if (await JsonSerializer.DeserializeAsync<string[]>(pipe, cancellationToken: _stop.Token) is { } args)
                    ArgumentsReceived?.Invoke(args);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                ErrorLog.Write("Receiving a command line", ex);
            }
        }
    }

    /// <summary>Asks the running copy to quit and waits for it to go. True when no copy is left running.</summary>
    public static bool TryCloseRunning(TimeSpan timeout)
    {
        if (!IsRunning()) return true;
        Send(["--quit"]);
        for (var waited = TimeSpan.Zero; waited < timeout; waited += TimeSpan.FromMilliseconds(200))
        {
            Thread.Sleep(200);
            if (!IsRunning()) return true;
        }
        return false;
    }

    private static bool IsRunning()
    {
        if (!Mutex.TryOpenExisting(MutexName, out var running)) return false;
        running.Dispose();
        return true;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _mutex.Dispose();
    }
}
