using System.Printing;

namespace QuaroLio.App.Services;

/// <summary>
/// Jobs of a Windows print queue.
/// </summary>
public static class PrintQueue
{
    /// <summary>The program's own virtual printer.</summary>
    private const string OwnPrinterName = "ALL-JOINT-PRINTER";

    /// <summary>Removes the completed or printed jobs left in the queue; null means the program's own printer.</summary>
    public static void RemoveFinished(string? printerName)
    {
        using var server = new LocalPrintServer();
        using var queue = server.GetPrintQueue(printerName ?? OwnPrinterName);
        foreach (var job in queue.GetPrintJobInfoCollection())
        {
            if (job.IsCompleted || job.IsPrinted) job.Cancel();
            job.Dispose();
        }
    }
}
