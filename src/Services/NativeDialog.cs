using System.Runtime.InteropServices;

namespace OBSALIX.Launcher.Services;

/// <summary>
/// The Win32 message box - for things that go wrong before Avalonia exists.
///
/// <para>
/// A message is not a design opportunity - the OS draws it, in the language of the PC it
/// is drawn on.
/// </para>
/// </summary>
/// <remarks>
/// <c>MB_TOPMOST</c> is load-bearing: a plain MessageBox raised while the launcher has focus
/// could appear BEHIND it - the process looked completely frozen, with nothing reachable
/// on screen.
/// </remarks>
public static class NativeDialog
{
    private const uint MB_OK = 0x00000000;
    private const uint MB_YESNO = 0x00000004;
    private const uint MB_ICONWARNING = 0x00000030;
    private const uint MB_ICONINFORMATION = 0x00000040;
    /// <summary>
    /// MB_SETFOREGROUND and MB_TOPMOST are always added in Show, so every box here comes up in
    /// front.
    /// </summary>
    private const uint MB_SETFOREGROUND = 0x00010000;
    private const uint MB_TOPMOST = 0x00040000;

    /// <summary>
    /// Any other return, including 0 on failure, counts as "no".
    /// </summary>
    private const int IDYES = 6;

    /// <summary>Imported by its exact export name.</summary>
    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    /// <summary>A message with an OK button.</summary>
    public static void Info(string caption, string text) => Show(caption, text, MB_OK | MB_ICONINFORMATION);

    /// <summary>A two-button question. <c>false</c> when declined - and on any failure.</summary>
    public static bool AskYesNo(string caption, string text) =>
        Show(caption, text, MB_YESNO | MB_ICONWARNING) == IDYES;

    private static int Show(string caption, string text, uint flags)
    {
        // Not on Windows, or the call fails: report "no answer" rather than crash.
        if (!OperatingSystem.IsWindows()) return 0;

        try
        {
            // No owner window is passed, so the box is not tied to any launcher window and can
            // appear before one exists.
            return MessageBoxW(IntPtr.Zero, text, caption, flags | MB_SETFOREGROUND | MB_TOPMOST);
        }
        catch
        {
            // Catching everything also covers a missing user32 entry point. The result is then the
            // same "no answer" as on other platforms.
            return 0;
        }
    }
}
