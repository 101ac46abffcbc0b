using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CysaTia.Windows;

internal static class Native
{
    /// <summary>
    /// The session id is part of the single-copy mutex name, so each Windows session of the same
    /// user on one machine runs its own copy.
    /// </summary>
    internal static int SessionId { get; } = Process.GetCurrentProcess().SessionId;

    /// <summary>
    /// An explicit id groups the app's windows and notifications under one taskbar entry; the
    /// HRESULT is ignored because the app works the same without it.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    internal static extern int SetCurrentProcessExplicitAppUserModelID(string appID);
}
