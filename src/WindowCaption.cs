/*
 * Runs as a helper bound to one window of a given process: Main checks that the handle belongs to
 * that process, then reads commands from standard input while a background thread reports on
 * standard output whether the pointer is over a taskbar at the top edge. The show, hide and off
 * commands go through CaptionVisible, which edits the window style and, for a maximized window,
 * calls FitMaximizedFrame to re-fit it to the monitor's work area. The watcher thread polls
 * PointerOverTopTaskbar, which caches the taskbar handle per monitor and treats lastOver, the
 * last state it reported, as hysteresis. The volatile watch flag is the only state the input loop
 * and the watcher share.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

class WindowCaption {
  const int WindowStyle = -16;
  const int Caption = 0x00c00000;
  const int ThickFrame = 0x00040000;
  /// <summary>
  /// True while hiding the caption of a maximized window has also stripped the resize frame, so a
  /// later show, or a hide while not maximized, puts the frame back.
  /// </summary>
  static bool removedResizeFrame;

  [DllImport("user32.dll")]
  static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);

  [DllImport("user32.dll", SetLastError = true)]
  static extern int GetWindowLong(IntPtr window, int index);

  [DllImport("user32.dll", SetLastError = true)]
  static extern int SetWindowLong(IntPtr window, int index, int value);

  [DllImport("user32.dll")]
  static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int w, int h, uint flags);

  [DllImport("user32.dll")]
  static extern bool GetWindowRect(IntPtr window, out Rect rect);

  [DllImport("user32.dll")]
  static extern bool GetClientRect(IntPtr window, out Rect rect);

  [DllImport("user32.dll")]
  static extern bool ClientToScreen(IntPtr window, ref Point point);

  [DllImport("user32.dll")]
  static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);

  [DllImport("user32.dll", CharSet = CharSet.Unicode)]
  static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

  [DllImport("user32.dll", CharSet = CharSet.Unicode)]
  static extern int GetClassName(IntPtr window, StringBuilder name, int length);

  [DllImport("user32.dll")]
  static extern IntPtr GetForegroundWindow();

  [DllImport("user32.dll")]
  static extern IntPtr WindowFromPoint(Point point);

  [DllImport("user32.dll")]
  static extern IntPtr GetAncestor(IntPtr window, uint flags);

  [DllImport("user32.dll")]
  static extern bool GetCursorPos(out Point point);

  [DllImport("user32.dll")]
  static extern bool IsWindowVisible(IntPtr window);

  [DllImport("user32.dll")]
  static extern bool IsZoomed(IntPtr window);

  [DllImport("user32.dll")]
  static extern bool SetProcessDpiAwarenessContext(IntPtr context);

  [DllImport("shell32.dll")]
  static extern IntPtr SHAppBarMessage(uint message, ref AppBarData data);

  /// <summary>
  /// cachedMonitor, taskbar and nextLookup cache the taskbar lookup and are used only by the
  /// watcher thread.
  /// </summary>
  static IntPtr owner, cachedMonitor, taskbar;
  static uint process;
  /// <summary>
  /// ownerWasActive remembers whether the owner was in the foreground before the taskbar took
  /// focus; lastOver is the last state printed.
  /// </summary>
  static bool ownerWasActive, lastOver;
  /// <summary>
  /// Written by the input loop and read by the watcher thread.
  /// </summary>
  static volatile bool watch;
  static DateTime nextLookup;

  /// <summary>
  /// Fails when the handle no longer names a window or names one owned by another process; checked
  /// at start and before every style change.
  /// </summary>
  static bool OwnsWindow() {
    uint windowProcess;
    return GetWindowThreadProcessId(owner, out windowProcess) != 0 && windowProcess == process;
  }

  static bool FitMaximizedFrame(bool hasCaption) {
    MonitorInfo details = new MonitorInfo();
    details.Size = Marshal.SizeOf(typeof(MonitorInfo));
    Rect outer, inner;
    Point clientOrigin = new Point();
    if (!GetWindowRect(owner, out outer) || !GetClientRect(owner, out inner)
        || !ClientToScreen(owner, ref clientOrigin)
        || !GetMonitorInfo(MonitorFromWindow(owner, 2), ref details)) return false;
    // With a caption, border widths are the gaps between the window rectangle and the client area
    // at its screen origin: outer left -8 with the client at 0 gives 8. Without a caption the
    // window fills the work area exactly.
    int frameLeft = hasCaption ? clientOrigin.X - outer.Left : 0;
    int frameBottom = hasCaption ? outer.Bottom - clientOrigin.Y - inner.Bottom : 0;
    int frameRight = hasCaption ? outer.Right - clientOrigin.X - inner.Right : 0;
    // The top border reuses the bottom width, because the gap above the client area includes the
    // caption.
    int frameTop = frameBottom;
    // Borders hang outside the work area: a work area of 0,0,1920,1040 with 8-pixel borders gives
    // -8,-8 to 1928,1048.
    int left = details.Work.Left - frameLeft;
    int top = details.Work.Top - frameTop;
    int right = details.Work.Right + frameRight;
    int bottom = details.Work.Bottom + frameBottom;
    // SetWindowPos is skipped when the window is already in place; its flags keep Z order and
    // activation unchanged.
    return (outer.Left == left && outer.Top == top && outer.Right == right && outer.Bottom == bottom)
      || SetWindowPos(owner, IntPtr.Zero, left, top, right - left, bottom - top, 0x0014);
  }

  static bool CaptionVisible(bool visible) {
    if (!OwnsWindow()) return false;
    int style = GetWindowLong(owner, WindowStyle);
    int updated = visible ? style | Caption : style & ~Caption;
    bool maximized = IsZoomed(owner);
    // Only hiding the caption of a maximized window drops the resize frame as well.
    bool hiddenMaximized = !visible && maximized;
    if (hiddenMaximized) updated &= ~ThickFrame;
    else if (removedResizeFrame) updated |= ThickFrame;
    if (style != updated) {
      if (SetWindowLong(owner, WindowStyle, updated) == 0) return false;
      // A maximized hide with a thick frame sets this true; the next show re-adds the frame and
      // sets it false.
      removedResizeFrame = hiddenMaximized && (removedResizeFrame || (style & ThickFrame) != 0);
      // Applies the new style with a frame recalculation, without moving, sizing, reordering or
      // activating the window.
      if (!SetWindowPos(owner, IntPtr.Zero, 0, 0, 0, 0, 0x0037)) return false;
    }
    // Windows that are not maximized keep their bounds; maximized ones are re-fitted for the new
    // style.
    return !maximized || FitMaximizedFrame(visible);
  }

  static bool PointerOverTopTaskbar() {
    IntPtr monitor = MonitorFromWindow(owner, 2);
    MonitorInfo details = new MonitorInfo();
    details.Size = Marshal.SizeOf(typeof(MonitorInfo));
    if (!GetMonitorInfo(monitor, ref details)) return false;
    // Queries the auto-hide bar on this monitor's top edge at most once per second or when the
    // monitor changes, and discards any result whose class is not a shell taskbar.
    if (monitor != cachedMonitor || DateTime.UtcNow >= nextLookup) {
      cachedMonitor = monitor;
      nextLookup = DateTime.UtcNow.AddSeconds(1);
      AppBarData bar = new AppBarData();
      bar.Size = Marshal.SizeOf(typeof(AppBarData));
      bar.Edge = 1;
      bar.Bounds = details.Bounds;
      taskbar = SHAppBarMessage(0x0000000b, ref bar);
      StringBuilder name = new StringBuilder(64);
      GetClassName(taskbar, name, name.Capacity);
      if (name.ToString() != "Shell_TrayWnd" && name.ToString() != "Shell_SecondaryTrayWnd") taskbar = IntPtr.Zero;
    }
    IntPtr foreground = GetForegroundWindow();
    // When the taskbar is in the foreground the previous value is kept, so clicking the taskbar
    // does not count as the owner losing focus.
    if (foreground != taskbar) ownerWasActive = foreground == owner;
    if (!ownerWasActive || taskbar == IntPtr.Zero || !IsWindowVisible(taskbar)) return false;
    Rect ownerRect, taskbarRect;
    Point cursor;
    // The owner must touch the monitor top, with 1 pixel of slack, and the taskbar must reach more
    // than 2 pixels down.
    if (!GetWindowRect(owner, out ownerRect) || ownerRect.Top > details.Bounds.Top + 1
        || !GetWindowRect(taskbar, out taskbarRect)
        || taskbarRect.Bottom <= details.Bounds.Top + 2) return false;
    if (!GetCursorPos(out cursor)) return false;
    int left = Math.Max(ownerRect.Left, taskbarRect.Left);
    int right = Math.Min(ownerRect.Right, taskbarRect.Right);
    if (right <= left) return false;
    Point sample = new Point();
    // Cursor X is clamped into the overlap of owner and taskbar, and Y is 5 pixels below the
    // monitor top but inside the taskbar: with top 0, taskbar bottom 48 and the cursor at 300,20,
    // the sample is 300,5.
    sample.X = Math.Max(left, Math.Min(cursor.X, right - 1));
    sample.Y = Math.Min(details.Bounds.Top + 5, taskbarRect.Bottom - 1);
    IntPtr window = WindowFromPoint(sample);
    // Fails when another window covers the taskbar at the sample point.
    if (GetAncestor(window, 2) != taskbar) return false;
    // Once over, the state stays over while the taskbar is uncovered, even if the cursor leaves;
    // entering needs the cursor inside the overlap and the taskbar's height.
    if (lastOver) return true;
    return cursor.X >= left && cursor.X < right
      && cursor.Y >= details.Bounds.Top && cursor.Y < taskbarRect.Bottom;
  }

  static int Main(string[] args) {
    long value;
    // Arguments are the process id and the window handle as an integer; bad input or a foreign
    // handle exits with 1.
    if (args.Length != 2 || !uint.TryParse(args[0], out process)
        || !long.TryParse(args[1], out value)) return 1;
    owner = new IntPtr(value);
    if (!OwnsWindow()) return 1;
    // Systems without this entry point throw, and the helper carries on without it.
    try { SetProcessDpiAwarenessContext(new IntPtr(-4)); }
    catch (EntryPointNotFoundException) {}
    // Prints over or away only on change, polling every 100 ms while watching and every 500 ms
    // otherwise; with watch off it settles on away. A failed write ends the thread.
    new Thread(delegate() {
      while (true) {
        bool over = watch && PointerOverTopTaskbar();
        if (lastOver != over) {
          lastOver = over;
          try { Console.WriteLine(over ? "over" : "away"); }
          catch (System.IO.IOException) { return; }
        }
        Thread.Sleep(watch ? 100 : 500);
      }
    }) { IsBackground = true }.Start();
    bool restore = false;
    try {
      string line;
      while ((line = Console.ReadLine()) != null) {
        // suspend stops watching and leaves the caption hidden on exit.
        if (line == "suspend") { watch = false; restore = false; continue; }
        // Any other line is ignored.
        if (line != "show" && line != "hide" && line != "off") continue;
        watch = line != "off";
        // restore is set before the call so that a failed hide returning 2 still gets its caption
        // shown by finally; after success it records whether the caption is now hidden.
        restore = restore || line == "hide";
        if (!CaptionVisible(line != "hide")) return 2;
        restore = line == "hide";
      }
      return 0;
    } finally {
      // Shows the caption again when the helper exits with it hidden by a hide.
      if (restore) CaptionVisible(true);
    }
  }

  [StructLayout(LayoutKind.Sequential)]
  struct Rect {
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
  }

  [StructLayout(LayoutKind.Sequential)]
  struct Point {
    public int X;
    public int Y;
  }

  /// <summary>
  /// Size must hold the struct size before GetMonitorInfo; Bounds covers the whole monitor and Work
  /// the part outside taskbars.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  struct MonitorInfo {
    public int Size;
    public Rect Bounds;
    public Rect Work;
    public int Flags;
  }

  /// <summary>
  /// Size must hold the struct size before SHAppBarMessage; Edge and Bounds select the edge and
  /// monitor queried.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  struct AppBarData {
    public int Size;
    public IntPtr Window;
    public uint Message;
    public uint Edge;
    public Rect Bounds;
    public IntPtr Param;
  }
}
