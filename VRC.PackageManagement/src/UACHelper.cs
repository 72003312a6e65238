using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

/// <summary>
/// Whether the app runs with administrator rights: elevated on Windows, root elsewhere.
/// </summary>
public static class UACHelper
{
    public static bool IsProcessElevated => Environment.OSVersion.Platform == PlatformID.Win32NT
        ? new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)
        : geteuid() == 0;

    [DllImport("libc")]
    static extern uint geteuid();
}
