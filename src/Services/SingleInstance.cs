using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace QuaroLio.App.Services;

/// <summary>
/// Named-pipe server of this copy's number: other copies hand it their arguments.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly CancellationTokenSource _cts = new();

    /// <summary>Raised off the UI thread with the arguments another copy sent.</summary>
    public event EventHandler<string[]>? MessageReceived;

    private static string PipeName(int number) => $"QuaroLio.{Environment.UserName}.{number}";

    public void Start() => Task.Run(ServeAsync);

    private async Task ServeAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                using var pipe = new NamedPipeServerStream(PipeName(InstanceRegistry.Number), PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(_cts.Token);
                var reader = new BinaryReader(pipe);
                var args = new string[reader.ReadInt32()];
                for (int i = 0; i < args.Length; i++) args[i] = reader.ReadString();
                pipe.WriteByte(1);
                MessageReceived?.Invoke(this, args);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { AppPaths.Log("インスタンス間通信の受信に失敗: " + ex.Message); }
        }
    }

    /// <summary>Delivers the arguments to a live copy; false when none takes them in time.</summary>
    public static bool SendToAnyRunning(string[] args, int timeoutMs)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        foreach (var inst in InstanceRegistry.Alive())
        {
            int left = (int)(deadline - Environment.TickCount64);
            if (left <= 0) break;
            if (SendTo(inst.Number, args, left)) return true;
        }
        return false;
    }

    /// <summary>Delivers the arguments to copy <paramref name="number"/>; false when it does not take them in time.</summary>
    public static bool SendTo(int number, string[] args, int timeoutMs)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName(number), PipeDirection.InOut, PipeOptions.Asynchronous);
            pipe.Connect(timeoutMs);
            var writer = new BinaryWriter(pipe);
            writer.Write(args.Length);
            foreach (var a in args) writer.Write(a);
            writer.Flush();
            var ack = new byte[1];
            var read = pipe.ReadAsync(ack, 0, 1);
            return read.Wait(timeoutMs) && read.Result == 1 && ack[0] == 1;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or AggregateException)
        {
            return false;
        }
    }

    public void Dispose() => _cts.Cancel();
}
