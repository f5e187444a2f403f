using System.Windows;

namespace Lanraro;

internal static class MotionBudget61
{
 /// <summary>
 /// Keeps the main window counted as active even while it lacks focus.
 /// </summary>
 internal static bool ProbeActive;

 /// True while the window is active, or for the main window while a probe keeps motion on.
 internal static bool Active(Window? window) => window?.IsActive == true || (ProbeActive && window is MainWindow);
}
