using System;

namespace obleTor.Util;

/// <summary>
/// Raises <see cref="Changed"/> when a disk is connected or removed.
/// </summary>
public static class DiskChangeNotifier
{
    public static event Action<string, bool>? Changed;

    public static void Raise(string diskRoot, bool arrived)
    {
        Changed?.Invoke(diskRoot, arrived);
    }
}
