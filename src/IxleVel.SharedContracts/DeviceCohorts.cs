/*
 * Reports the running desktop's cohort and its wire name, treating every non-macOS system as a
 * Windows desktop.
 */
using System;

namespace IxleVel.SharedContracts;

public static class DeviceCohorts
{
    public static DeviceCohort Current => OperatingSystem.IsMacOS() ? DeviceCohort.MacDesktop : DeviceCohort.WindowsDesktop;

    public static string CurrentName => Current switch
    {
        DeviceCohort.MacDesktop => "macos_desktop",
        _ => "windows_desktop",
    };
}
