/*
 * These tests run the built WindowCaption helper as a child process. Its environment points it at
 * a temporary copy of a text desktop description, which it reads and rewrites. Run owns that copy
 * and the process. A test edits the file to act as the user would, sends command lines on standard
 * input, then uses WaitFor to poll the file or the captured output until the expected change
 * appears. Exit codes are checked too: 1 for bad arguments or a window owned by another process
 * id, 0 at end of input, and 2 when a command arrives after the window's line is gone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class WindowCaptionTests {
  /// <summary>
  /// Maximized is the window line as the example desktop holds it. HiddenMaximized is what hide
  /// writes: the bounds shrink to exactly 1920 by 1080 and the style word changes.
  /// </summary>
  const string Maximized = "window 100 4242 AppWindow 00cf0000 -8 -8 1928 1088 1 1 0";
  const string HiddenMaximized = "window 100 4242 AppWindow 000b0000 0 0 1920 1080 1 1 0";

  // Starts the built helper as a parent program does, on its own copy of the example desktop,
  // which the helper rewrites.
  sealed class Run : IDisposable {
    public readonly string Desktop = Path.GetTempFileName();
    /// <summary>
    /// The process's reader thread fills this list asynchronously, so every access takes the lock.
    /// </summary>
    readonly List<string> output = new List<string>();
    Process helper;

    public Run() {
      File.Copy(Path.Combine(AppContext.BaseDirectory, "desktop.txt"), Desktop, true);
    }

    public string Text => File.ReadAllText(Desktop);

    public string Output {
      get { lock (output) return string.Join(" ", output); }
    }

    public Run Start(string arguments = "4242 100") {
      var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "WindowCaption"), arguments) {
        RedirectStandardInput = true, RedirectStandardOutput = true
      };
      start.Environment["DESKTOP_FILE"] = Desktop;
      helper = Process.Start(start);
      // The handler is attached before BeginOutputReadLine, so no line can be missed. A null Data
      // marks end of stream.
      helper.OutputDataReceived += (sender, line) => {
        if (line.Data != null) lock (output) output.Add(line.Data);
      };
      helper.BeginOutputReadLine();
      return this;
    }

    public void Send(string line) {
      helper.StandardInput.WriteLine(line);
      // Without Flush the command could stay buffered and never reach the helper.
      helper.StandardInput.Flush();
    }

    // Edits the desktop where a user would, replacing the whole file at once.
    public void Edit(string from, string to) {
      string text = Text;
      Assert.Contains(from, text);
      // The text goes to a side file and is moved over the desktop, so the helper never reads a
      // half-written file.
      File.WriteAllText(Desktop + ".edit", text.Replace(from, to));
      File.Move(Desktop + ".edit", Desktop, true);
    }

    public int Exit() {
      Assert.True(helper.WaitForExit(10000));
      // The timed wait can return before redirected output is drained. This untimed call waits for
      // the output handlers to finish.
      helper.WaitForExit();
      return helper.ExitCode;
    }

    public int End() {
      // Closing input gives the helper end of input, which should make it exit with 0.
      helper.StandardInput.Close();
      return Exit();
    }

    public void Dispose() {
      // A failed test could leave the helper running, so it is killed before the file is deleted.
      if (helper != null && !helper.HasExited) helper.Kill();
      File.Delete(Desktop);
    }
  }

  /// <summary>
  /// Polls every 50 ms and returns false once the limit passes. With short limits it is used
  /// negatively, to show a change never happens.
  /// </summary>
  static bool WaitFor(Func<bool> done, int milliseconds = 10000) {
    var clock = Stopwatch.StartNew();
    while (!done()) {
      if (clock.ElapsedMilliseconds > milliseconds) return false;
      Thread.Sleep(50);
    }
    return true;
  }

  static void Hide(Run run) {
    run.Send("hide");
    Assert.True(WaitFor(() => run.Text.Contains(HiddenMaximized)));
  }

  [Theory]
  [InlineData("4242")]
  [InlineData("4242 abc")]
  [InlineData("4243 100")]
  public void BadArgumentsOrForeignWindowExitWithOne(string arguments) {
    using var run = new Run().Start(arguments);
    Assert.Equal(1, run.Exit());
  }

  [Fact]
  public void EndOfInputExitsWithZeroAndIgnoresUnknownLines() {
    using var run = new Run();
    string before = run.Text;
    // maximize is not a command, so the desktop must come back byte for byte unchanged.
    run.Start().Send("maximize");
    Assert.Equal(0, run.End());
    Assert.Equal(before, run.Text);
  }

  [Fact]
  public void HideAndShowRefitMaximizedWindowToWorkArea() {
    using var run = new Run().Start();
    Hide(run);
    run.Send("show");
    Assert.True(WaitFor(() => run.Text.Contains(Maximized)));
    Assert.Equal(0, run.End());
  }

  [Fact]
  public void HideKeepsBoundsAndFrameOfWindowNotMaximized() {
    using var run = new Run();
    run.Edit("-8 -8 1928 1088 1 1", "100 100 900 700 1 0");
    run.Start().Send("hide");
    Assert.True(WaitFor(() => run.Text.Contains("window 100 4242 AppWindow 000f0000 100 100 900 700 1 0 0")));
  }

  [Theory]
  [InlineData("", Maximized)]
  [InlineData("suspend", HiddenMaximized)]
  [InlineData("off", Maximized)]
  public void CaptionAfterHideFollowsLaterCommandsAndExit(string command, string expected) {
    using var run = new Run().Start();
    Hide(run);
    if (command != "") {
      run.Send(command);
      Assert.True(WaitFor(() => run.Text.Contains(expected)));
    }
    Assert.Equal(0, run.End());
    Assert.Contains(expected, run.Text);
  }

  [Fact]
  public void CommandAfterWindowIsGoneExitsWithTwo() {
    using var run = new Run().Start();
    Hide(run);
    // Removing the window's line makes the next command fail with exit code 2.
    run.Edit(HiddenMaximized + "\n", "");
    run.Send("show");
    Assert.Equal(2, run.Exit());
  }

  [Fact]
  public void PrintsOverWhileRaisedTopTaskbarIsUnderPointerAndAwayAfter() {
    using var run = new Run().Start();
    Hide(run);
    // The bar moves from a 2 pixel strip at the top to fully raised, and the pointer at y 20 lies
    // on it.
    run.Edit("0 -46 1920 2", "0 0 1920 48");
    run.Edit("cursor 960 600", "cursor 300 20");
    Assert.True(WaitFor(() => run.Output == "over"));
    // Leaving the bar while it stays raised, or focusing the bar, keeps over.
    run.Edit("cursor 300 20", "cursor 960 600");
    run.Edit("foreground 100", "foreground 200");
    Assert.False(WaitFor(() => run.Output != "over", 1500));
    run.Edit("0 0 1920 48", "0 -46 1920 2");
    Assert.True(WaitFor(() => run.Output == "over away"));
    run.Edit("0 -46 1920 2", "0 0 1920 48");
    run.Edit("cursor 960 600", "cursor 300 20");
    Assert.True(WaitFor(() => run.Output == "over away over"));
    // Off also reports away while over is showing.
    run.Send("off");
    Assert.True(WaitFor(() => run.Output == "over away over away"));
  }

  [Theory]
  [InlineData("", "cursor", "cursor")]
  [InlineData("hide", "foreground 100", "foreground 300")]
  [InlineData("hide", "Shell_TrayWnd", "OtherBar")]
  public void NoOverBeforeCommandOrForAnotherForegroundOrBar(string command, string from, string to) {
    using var run = new Run();
    // These edits set up the over case. Each row then removes one condition: no command, another
    // foreground, or another bar class.
    run.Edit("0 -46 1920 2", "0 0 1920 48");
    run.Edit("cursor 960 600", "cursor 300 20");
    run.Edit(from, to);
    run.Start();
    if (command != "") Hide(run);
    // The taskbar is looked up at most once a second, so two seconds see it.
    Assert.False(WaitFor(() => run.Output != "", 2000));
  }
}
