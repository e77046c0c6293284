using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace QuaroLio.App.Services;

/// <summary>
/// Numbered copies 1 to 16 and the receiver role. Each is held by a lock file opened with
/// FileShare.None, so a copy that dies frees its number and the role.
/// </summary>
public static class InstanceRegistry
{
    private const int MaxInstances = 16;

    private static readonly string Dir = Path.Combine(AppPaths.DataDir, "instances");
    private static readonly object Gate = new();
    private static FileStream? _numberLock, _roleLock;
    private static Timer? _roleTimer;

    /// <summary>This copy's number; 0 until claimed.</summary>
    public static int Number { get; private set; }

    /// <summary>Shown after window and tray titles, e.g. " [2]".</summary>
    public static string TitleSuffix => Number > 0 ? $" [{Number}]" : "";

    public static bool IsReceiver => _roleLock != null;

    /// <summary>Raised off the UI thread when this copy gains the receiver role.</summary>
    public static event EventHandler? ReceiverChanged;

    private static string LockPath(string name) => Path.Combine(Dir, name + ".lock");

    private static FileStream? TryLock(string path)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    private static bool IsAlive(int n)
    {
        if (n == Number) return true;
        if (!File.Exists(LockPath(n.ToString()))) return false;
        using var probe = TryLock(LockPath(n.ToString()));
        return probe == null;
    }

    /// <summary>Takes the lowest free number; false when all 16 are taken.</summary>
    public static bool TryClaimNumber()
    {
        for (int n = 1; n <= MaxInstances; n++)
        {
            var fs = TryLock(LockPath(n.ToString()));
            if (fs == null) continue;
            _numberLock = fs;
            Number = n;
            return true;
        }
        return false;
    }

    public static bool AnyAlive() => Alive().Count > 0;

    /// <summary>The live copies, this one included, in number order.</summary>
    public static IReadOnlyList<InstanceInfo> Alive()
    {
        var list = new List<InstanceInfo>();
        for (int n = 1; n <= MaxInstances; n++)
            if (IsAlive(n)) list.Add(new InstanceInfo(n));
        return list;
    }

    /// <summary>Takes the receiver role now when it is free, else keeps trying every few seconds.</summary>
    public static void StartRoleWatch()
    {
        if (TryTakeRole()) return;
        _roleTimer = new Timer(_ =>
        {
            if (!TryTakeRole()) return;
            _roleTimer?.Dispose();
            ReceiverChanged?.Invoke(null, EventArgs.Empty);
        }, null, 3000, 3000);
    }

    private static bool TryTakeRole()
    {
        lock (Gate)
        {
            if (_roleLock != null) return false;
            _roleLock = TryLock(LockPath("receiver"));
            return _roleLock != null;
        }
    }

    /// <summary>Records this copy as the one whose editor the user activated last.</summary>
    public static void MarkActive()
    {
        try { File.WriteAllText(Path.Combine(Dir, "active.txt"), Number.ToString()); }
        catch (Exception ex) { AppPaths.Log("アクティブ番号を記録できません: " + ex.Message); }
    }

    /// <summary>The copy activated last while it is alive, else this one.</summary>
    public static int LastActiveNumber
    {
        get
        {
            try
            {
                if (int.TryParse(File.ReadAllText(Path.Combine(Dir, "active.txt")), out int n)
                    && n is > 0 and <= MaxInstances && IsAlive(n)) return n;
            }
            catch (IOException) { }
            return Number;
        }
    }

    /// <summary>Frees the number and the role; Number stays, so the work folder can still be cleaned.</summary>
    public static void Release()
    {
        lock (Gate)
        {
            _roleTimer?.Dispose();
            _roleLock?.Dispose();
            _roleLock = null;
            _numberLock?.Dispose();
            _numberLock = null;
        }
    }
}

/// <summary>A live copy, as JobTargetWindow lists it.</summary>
public sealed class InstanceInfo
{
    public InstanceInfo(int number) => Number = number;

    public int Number { get; }

    public override string ToString() => $"{Number} 番";
}
