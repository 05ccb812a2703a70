/*
 * Puts an icon in the Windows notification area for a WPF window and turns clicks on it into
 * showing and activating that window. The constructor takes the window's handle, hooks its message
 * loop and registers the icon with Shell_NotifyIcon. It keeps one NotifyData, which Notify later
 * edits to show a balloon and Dispose uses to remove the icon. Dispose must run to take the icon
 * away and release the extracted icon handle.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BelraRex.Core;

public sealed class LauncherTray : IDisposable
{
    private const uint Callback = 0x8001;
    private readonly Window window;
    private readonly HwndSource source;
    private NotifyData data;

    public LauncherTray(Window window)
    {
        this.window = window;
        // EnsureHandle creates the native window even if it has not been shown yet, so the icon
        // can be registered while the window stays hidden.
        var handle = new WindowInteropHelper(window).EnsureHandle();
        source = HwndSource.FromHwnd(handle)!;
        source.AddHook(WndProc);
        data = new()
        {
            Size = Marshal.SizeOf<NotifyData>(),
            Window = handle,
            Id = 1,
            Flags = 0x1 | 0x2 | 0x4,
            Message = Callback,
            Icon = ExtractIcon(nint.Zero, Environment.ProcessPath!, 0),
            Tip = "SYRIREN PROJECT · Haz clic para abrir",
            Info = "",
            Title = ""
        };
        if (!Shell_NotifyIcon(0, ref data)) throw new InvalidOperationException
            ("No se pudo crear el icono de bandeja.");
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // The shell sends Callback with the mouse message in lParam; left-button up, left
        // double-click and right-button up all restore the window, and every other message passes
        // through unhandled.
        if (msg == Callback && lParam.ToInt32() is 0x0202 or 0x0203 or 0x0205)
        {
            window.Show();
            window.WindowState = WindowState.Normal;
            window.Activate();
            handled = true;
        }
        return 0;
    }

    public void Notify(string title, string message)
    {
        // Only the balloon flag is set, so this update changes the info text and title and leaves
        // the registered icon and tooltip as they are.
        data.Flags = 0x10;
        data.Title = title;
        data.Info = message;
        data.InfoFlags = 0x1;
        Shell_NotifyIcon(1, ref data);
    }

    public void Dispose()
    {
        Shell_NotifyIcon(2, ref data);
        source.RemoveHook(WndProc);
        if (data.Icon != 0) DestroyIcon(data.Icon);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(uint message, ref NotifyData data);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint ExtractIcon(nint instance, string file, uint index);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    /// <summary>
    /// Field order and the fixed character lengths 128, 256 and 64 must stay as they are, because
    /// Size is taken from this layout and the shell reads the structure as laid out.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyData
    {
        public int Size;
        public nint Window;
        public uint Id;
        public uint Flags;
        public uint Message;
        public nint Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Tip;
        public uint State;
        public uint StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Info;
        public uint Timeout;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Title;
        public uint InfoFlags;
        public Guid Guid;
        public nint Balloon;
    }
}
