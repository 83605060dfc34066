/*
 * Runs the guard executable under Mono against stub processes and checks its single JSON line on
 * stdout, its exit code and whether the stub's window ends up enabled. Start launches every child
 * with the stub library environment and records it, so tests can address the editor stub as
 * started[0] and Dispose can kill what is left. Windows, Confirmation, Click and AskToClose drive
 * the visible form through xdotool and raw X11 calls. One test also builds the form in-process to
 * check its texts and palette colors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Starts DecNowGuard.exe under Mono as DecNow does, over the stand-ins of stubs/ (run under Xvfb).
public sealed class GuardTests : IDisposable {
  /// <summary>
  /// Expected line for each refusal that exits with code 1: missing language argument, no editor
  /// stub, or two of them.
  /// </summary>
  private const string Generic = "{\"error\":\"Could not protect Premiere. Use one visible instance and close its dialogs.\"}";
  private static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
  private static readonly string Stubs = Path.GetFullPath(Path.Combine(Here, "../../../../stubs/bin"));
  /// <summary>
  /// Filled in launch order, so the first process a test starts is started[0].
  /// </summary>
  private readonly List<Process> started = new List<Process>();

  [DllImport("user32.dll")] private static extern bool IsWindowEnabled(IntPtr window);
  [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
  [DllImport("libX11.so.6")] private static extern IntPtr XInternAtom(IntPtr display, string name, bool existing);
  /// <summary>
  /// The event is the 24-long XEvent union. Indices 0, 4, 5, 6 and 7 are type, window,
  /// message_type, format and data.l[0] of an XClientMessageEvent.
  /// </summary>
  [DllImport("libX11.so.6")] private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, long[] e);
  [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);

  private Process Start(string file, string arguments) {
    ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false,
      RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
    // Every child gets these variables, including plain sleep processes.
    info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Stubs, "libkernel32.so");
    info.EnvironmentVariables["LD_LIBRARY_PATH"] = Stubs;
    info.EnvironmentVariables["DECNOW_PALETTE"] = "mineral";
    Process process = Process.Start(info);
    started.Add(process);
    return process;
  }

  private long[] Premiere(string option = "") {
    // Blocks until the stub prints its line of space-separated ids. Index 0 is the main window;
    // with --dialog, index 1 is the window that must stay enabled.
    return Array.ConvertAll(Start(Path.Combine(Stubs, "Adobe Premiere Pro.exe"), option).StandardOutput.ReadLine().Split(' '), long.Parse);
  }

  private Process Guard(string arguments, out string line) {
    // The path is quoted so a base directory with spaces stays one argument. The arguments are the
    // parent pid, stage, theme and language.
    Process guard = Start("mono", "\"" + Path.Combine(Here, "DecNowGuard.exe") + "\" " + arguments);
    line = guard.StandardOutput.ReadLine();
    return guard;
  }

  private static bool Enabled(long window) { return IsWindowEnabled(new IntPtr(window)); }

  private static string Run(string file, string arguments) {
    Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
    string output = process.StandardOutput.ReadToEnd();
    process.WaitForExit();
    return output;
  }

  // Visible windows named DecNow: id, x, y, width, height.
  private static List<long[]> Windows() {
    List<long> values = new List<long>();
    // xdotool prints WINDOW, X, Y, WIDTH and HEIGHT, then SCREEN. Dropping SCREEN leaves five
    // values per window in that order.
    foreach (string line in Run("xdotool", "search --onlyvisible --name ^DecNow$ getwindowgeometry --shell %@").Split('\n'))
      if (line.Contains("=") && !line.StartsWith("SCREEN")) values.Add(long.Parse(line.Substring(line.IndexOf('=') + 1)));
    List<long[]> windows = new List<long[]>();
    // A trailing incomplete group is dropped.
    for (int i = 0; i + 5 <= values.Count; i += 5) windows.Add(values.GetRange(i, 5).ToArray());
    return windows;
  }

  private static long[] Confirmation() {
    for (int i = 0; i < 50; i++, Thread.Sleep(100)) {
      // The main form is 580 wide, so any other visible DecNow window taller than 80 counts as the
      // confirmation box. Fifty tries 100 ms apart give about five seconds.
      long[] box = Windows().Find(delegate(long[] window) { return window[3] != 580 && window[4] > 80; });
      if (box != null) return box;
    }
    throw new TimeoutException("no confirmation");
  }

  private static void Click(long x, long y) { Run("xdotool", "mousemove " + x + " " + y + " click 1"); Thread.Sleep(500); }

  private static void AskToClose(long window) {
    IntPtr display = XOpenDisplay(IntPtr.Zero);
    long[] e = new long[24];
    // Type 33 is ClientMessage. Together with the two atoms below, this is the close request a
    // window manager sends.
    e[0] = 33; e[4] = window; e[5] = (long)XInternAtom(display, "WM_PROTOCOLS", false); e[6] = 32;
    e[7] = (long)XInternAtom(display, "WM_DELETE_WINDOW", false);
    XSendEvent(display, new IntPtr(window), false, IntPtr.Zero, e);
    XCloseDisplay(display);
  }

  public void Dispose() {
    // Kills children still running so stubs and sleeps do not outlive the test.
    foreach (Process process in started) if (!process.HasExited) { process.Kill(); process.WaitForExit(); }
  }

  [Fact]
  public void ProtectsPremiere() {
    long window = Premiere()[0];
    string line;
    Guard(Process.GetCurrentProcess().Id + " apply dark en", out line);
    // The handle and the windows list both name the stub's main window, and pid is the stub's own
    // process id.
    Assert.Equal("{\"ready\":true,\"handle\":" + window + ",\"pid\":" + started[0].Id + ",\"windows\":[" + window + "]}", line);
    Assert.False(Enabled(window));
  }

  [Fact]
  public void ShowsStageLanguageAndPalette() {
    // Both "Exportando áudio no Premiere" and "Liberar proteção" must appear among the control
    // texts, and the back color must match PaletteColor("panel", false, "mineral").
    using (PremiereGuard form = new PremiereGuard(Process.GetCurrentProcess(), IntPtr.Zero, 0, "render", false, true, false, "mineral")) {
      List<string> texts = new List<string>();
      foreach (Control control in form.Controls) texts.Add(control.Text);
      Assert.Contains("Exportando áudio no Premiere", texts);
      Assert.Contains("Liberar proteção", texts);
      Assert.Equal(PremiereGuard.PaletteColor("panel", false, "mineral"), form.BackColor);
    }
    // Palettes differ from each other, the boolean changes the color, and an unknown key throws
    // ArgumentException.
    Assert.NotEqual(PremiereGuard.PaletteColor("panel", false, "warm"), PremiereGuard.PaletteColor("panel", false, "mineral"));
    Assert.NotEqual(PremiereGuard.PaletteColor("panel", true, "warm"), PremiereGuard.PaletteColor("panel", false, "warm"));
    Assert.Throws<ArgumentException>(delegate { PremiereGuard.PaletteColor("unknown", true, "warm"); });
  }

  [Theory]
  [InlineData("stdin")]
  [InlineData("parent")]
  [InlineData("premiere")]
  public void EndsByItself(string cause) {
    long window = Premiere()[0];
    // A 2-second parent exits on its own, while 60 seconds outlasts the test, so only the "parent"
    // case loses its parent.
    Process parent = Start("sleep", cause == "parent" ? "2" : "60");
    string line;
    Process guard = Guard(parent.Id + " snapshot light en", out line);
    Assert.StartsWith("{\"ready\":true", line);
    if (cause == "stdin") guard.StandardInput.Close();
    if (cause == "premiere") started[0].Kill();
    Assert.True(guard.WaitForExit(10000));
    Assert.Equal(0, guard.ExitCode);
    // After a kill the window is gone, so its state is only checked in the other cases.
    if (cause != "premiere") Assert.True(Enabled(window));
  }

  [Fact]
  public void ReleasesByHandAfterConfirmation() {
    long window = Premiere()[0];
    string line;
    Process guard = Guard(Process.GetCurrentProcess().Id + " render light pt", out line);
    Thread.Sleep(500);
    long[] form = Windows().Find(delegate(long[] candidate) { return candidate[3] == 580; });
    // Clicks at offset 459,259 from the form's top-left corner, which opens a confirmation.
    Click(form[1] + 459, form[2] + 259);
    long[] box = Confirmation();
    // Answers right of centre near the bottom edge. The guard keeps running and the window stays
    // disabled.
    Click(box[1] + box[3] / 2 + 48, box[2] + box[4] - 22);
    Assert.False(guard.HasExited);
    Assert.False(Enabled(window));
    AskToClose(form[0]);
    box = Confirmation();
    // Answering left of centre after the close request ends the guard with code 0 and re-enables
    // the window.
    Click(box[1] + box[3] / 2 - 43, box[2] + box[4] - 22);
    Assert.True(guard.WaitForExit(10000));
    Assert.Equal(0, guard.ExitCode);
    Assert.True(Enabled(window));
  }

  [Theory]
  [InlineData("", "apply dark", Generic, 1)]
  [InlineData("none", "apply dark en", Generic, 1)]
  [InlineData("two", "apply dark en", Generic, 1)]
  [InlineData("--dialog", "apply dark en", "{\"error\":\"Premiere has a dialog open. Close it before continuing.\"}", 0)]
  public void RefusesWhenItCannotProtect(string premiere, string arguments, string error, int code) {
    long[] windows = premiere == "none" ? new long[0] : Premiere(premiere == "--dialog" ? premiere : "");
    if (premiere == "two") Premiere();
    string line;
    Process guard = Guard(Process.GetCurrentProcess().Id + " " + arguments, out line);
    Assert.Equal(error, line);
    Assert.True(guard.WaitForExit(10000));
    // A null read means the guard wrote nothing after its one line.
    Assert.Null(guard.StandardOutput.ReadLine());
    Assert.Equal(code, guard.ExitCode);
    if (premiere == "--dialog") Assert.True(Enabled(windows[1]));
  }
}
