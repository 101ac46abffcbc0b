/*
 * Gets the full executable path of a process by id through two kernel32 calls, returning null when
 * the process cannot be opened or the query fails.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CysaTia.Windows;

internal static class ProcessImage
{
    internal static string? Read(int pid)
    {
        using var process = OpenProcess(0x1000, false, pid);
        if (process.IsInvalid)
        {
            return null;
        }
        // The buffer holds 32768 characters; length goes in as that capacity and comes back as the
        // count written.
        var name = new System.Text.StringBuilder(32768);
        uint length = (uint)name.Capacity;
        return QueryFullProcessImageName(process, 0, name, ref length) ? name.ToString() : null;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, System.Text.StringBuilder name, ref uint length);
}
