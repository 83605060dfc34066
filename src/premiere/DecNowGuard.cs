using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;

internal sealed class PremiereGuard : Form {
  private const string EditorExecutable = "Adobe Premiere Pro.exe";

  internal static Color PaletteColor(string role, bool light, string palette) {
    switch (role) {
      case "bg": return ColorTranslator.FromHtml(palette == "mineral" ? (light ? "#f5f1e8" : "#1a1b1f") : (light ? "#f5f1e8" : "#1a1b1f"));
      case "panel": return ColorTranslator.FromHtml(palette == "mineral" ? (light ? "#e9eef3" : "#252e3a") : (light ? "#f0dee6" : "#392531"));
      case "surface": return ColorTranslator.FromHtml(palette == "mineral" ? (light ? "#d4e0e9" : "#344354") : (light ? "#e5c2d1" : "#563341"));
      case "text": return ColorTranslator.FromHtml(palette == "mineral" ? (light ? "#23252b" : "#f5f1e8") : (light ? "#23252b" : "#f5f1e8"));
      case "muted": return ColorTranslator.FromHtml(palette == "mineral" ? (light ? "#40556b" : "#c3cfdb") : (light ? "#67404f" : "#dcc0cc"));
      case "control-line": return ColorTranslator.FromHtml(palette == "mineral" ? (light ? "#667d92" : "#9bafc3") : (light ? "#896772" : "#b197a5"));
      case "orange": return ColorTranslator.FromHtml(palette == "mineral" ? (light ? "#a64d22" : "#e7ad73") : (light ? "#a44a17" : "#f2c15a"));
      case "accent-ink": return ColorTranslator.FromHtml(palette == "mineral" ? (light ? "#f5f1e8" : "#1a1b1f") : (light ? "#f5f1e8" : "#1a1b1f"));
      case "accent-hover": return ColorTranslator.FromHtml(palette == "mineral" ? (light ? "#893c18" : "#f3be8e") : (light ? "#863910" : "#ffca83"));
      case "error": return ColorTranslator.FromHtml(palette == "mineral" ? (light ? "#8e3517" : "#ffc0a0") : (light ? "#8e3517" : "#ffc0a0"));
      case "secondary-panel": return ColorTranslator.FromHtml(palette == "mineral" ? (light ? "#f1e6e2" : "#322b2d") : (light ? "#f0dbd6" : "#3b2928"));
      case "secondary-muted": return ColorTranslator.FromHtml(palette == "mineral" ? (light ? "#654740" : "#ddc8c2") : (light ? "#65443e" : "#dec4c0"));
      case "secondary-surface": return ColorTranslator.FromHtml(palette == "mineral" ? (light ? "#e8d4cd" : "#493a3d") : (light ? "#e0bcb5" : "#5a3a35"));
      case "secondary-line": return ColorTranslator.FromHtml(palette == "mineral" ? (light ? "#9c756b" : "#b29690") : (light ? "#9c6359" : "#c3938b"));
      default: throw new ArgumentException("Unknown palette role: " + role);
    }
  }

  [StructLayout(LayoutKind.Sequential)] private struct Rect {
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
  }

  private delegate bool EnumProc(IntPtr window, IntPtr state);

  [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc callback, IntPtr state);
  [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
  [DllImport("user32.dll")] private static extern bool IsWindowEnabled(IntPtr window);
  [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr window);
  [DllImport("user32.dll")] private static extern bool EnableWindow(IntPtr window, bool enabled);
  [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
  [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr window, uint relation);
  [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out Rect rect);
  [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
  [DllImport("kernel32.dll")] private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
  [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);

  private readonly IntPtr editor;
  private readonly uint editorPid;
  private readonly Process parent;
  private readonly bool portuguese;
  private readonly bool spanish;
  private readonly Color accent, border;
  private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
  private volatile bool stopped;
  private readonly List<IntPtr> disabledWindows = new List<IntPtr>();
  private bool closing;

  public PremiereGuard(Process parentProcess, IntPtr editorWindow, uint processId, string stage, bool light,
      bool pt, bool es = false, string palette = "warm") {
    editor = editorWindow;
    editorPid = processId;
    parent = parentProcess;
    portuguese = pt;
    spanish = es;
    Text = "DecNow";
    FormBorderStyle = FormBorderStyle.None;
    ShowInTaskbar = false;
    StartPosition = FormStartPosition.Manual;
    ClientSize = new Size(580, 292);
    AutoScaleDimensions = new SizeF(96F, 96F);
    AutoScaleMode = AutoScaleMode.Dpi;
    BackColor = PaletteColor("panel", light,palette);
    accent = PaletteColor("orange", light,palette);
    ForeColor = PaletteColor("text", light,palette);
    border = PaletteColor("control-line", light,palette);
    Font = new Font("Segoe UI", 10F);

    Controls.Add(new Label { Text = "DecNow", Location = new Point(68, 27), Size = new Size(210, 27),
      Font = new Font("Segoe UI", 14F, FontStyle.Bold), ForeColor = ForeColor });
    Controls.Add(new Label { Text = spanish ? "EN CURSO" : (pt ? "EM ANDAMENTO" : "IN PROGRESS"), Location = new Point(348, 32),
      Size = new Size(194, 22), TextAlign = ContentAlignment.MiddleRight, Font = new Font("Segoe UI", 9F),
      ForeColor = PaletteColor("muted", light,palette) });
    string title = stage == "render" ? (spanish ? "Exportando audio en Premiere" : (pt ? "Exportando áudio no Premiere" : "Exporting audio in Premiere")) :
        (stage == "apply" ? (spanish ? "Aplicando cortes en Premiere" : (pt ? "Aplicando cortes no Premiere" : "Applying cuts in Premiere")) :
         (spanish ? "Comprobando la secuencia" : (pt ? "Conferindo a sequência" : "Checking the sequence")));
    Controls.Add(new Label { Text = title, Location = new Point(32, 83), Size = new Size(516, 37),
      Font = new Font("Segoe UI", 20F, FontStyle.Regular) });
    Controls.Add(new Label { Text = spanish ? "Espera antes de editar o cambiar de secuencia.\nPuedes usar otras aplicaciones mientras DecNow trabaja."
        : (pt ? "Aguarde antes de editar ou trocar de sequência.\nVocê pode usar outros aplicativos enquanto o DecNow trabalha."
           : "Please wait before editing or switching sequences.\nYou can use other applications while DecNow works."),
      Location = new Point(34, 132),
      Size = new Size(512, 50), Font = new Font("Segoe UI", 11F), ForeColor = PaletteColor("muted", light,palette) });
    Panel protection = new Panel { Location = new Point(34, 193), Size = new Size(512, 38), BackColor = PaletteColor("secondary-panel", light,palette) };
    protection.Controls.Add(new Label { Text = "●", ForeColor = accent, Location = new Point(12, 8),
      Size = new Size(20, 23), Font = new Font("Segoe UI", 11F) });
    protection.Controls.Add(new Label { Text = spanish ? "Premiere protegido" : (pt ? "Premiere protegido" : "Premiere protected"), Location = new Point(35, 9),
      Size = new Size(360, 22), Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = ForeColor });
    Controls.Add(protection);
    Controls.Add(new Label { Text = spanish ? "La protección termina automáticamente." : (pt ? "A proteção termina automaticamente." : "Protection ends automatically."),
      Location = new Point(34, 249), Size = new Size(300, 23), Font = new Font("Segoe UI", 9F),
      ForeColor = PaletteColor("muted", light,palette) });
    Button release = new Button { Text = spanish ? "Desactivar protección" : (pt ? "Liberar proteção" : "Release protection"), Location = new Point(372, 243), Size = new Size(174, 32),
      FlatStyle = FlatStyle.Flat, BackColor = BackColor, ForeColor = ForeColor, TabStop = true };
    release.FlatAppearance.BorderColor = border;
    release.FlatAppearance.MouseOverBackColor = PaletteColor("surface", light, palette);
    release.Click += delegate { RequestRelease(); };
    Controls.Add(release);

    timer.Interval = 250;
    timer.Tick += delegate {
      if (stopped || parent.HasExited || !SameEditor()) { Finish(); return; }
      uint pid;
      GetWindowThreadProcessId(GetForegroundWindow(), out pid);
      TopMost = pid == editorPid || pid == (uint)Process.GetCurrentProcess().Id || pid == (uint)parent.Id;
    };
    Shown += delegate {
      TopMost = true;
      if (!SameEditor() || !IsWindowEnabled(editor)) {
        stopped = true;
        Finish();
        Console.WriteLine("{\"error\":\"Premiere has a dialog open. Close it before continuing.\"}");
        return;
      }
      bool failed = false;
      EnumWindows(delegate(IntPtr window, IntPtr unused) {
        uint pid;
        GetWindowThreadProcessId(window, out pid);
        if (pid == editorPid && IsWindowVisible(window) && IsWindowEnabled(window)) {
          EnableWindow(window, false);
          if (IsWindowEnabled(window)) failed = true;
          else disabledWindows.Add(window);
        }
        return true;
      }, IntPtr.Zero);
      if (failed || !disabledWindows.Contains(editor)) {
        Finish();
        Console.WriteLine("{\"error\":\"Could not protect the Premiere windows.\"}");
        return;
      }
      string ids = string.Join(",", disabledWindows.ConvertAll(delegate(IntPtr window) {
        return window.ToInt64().ToString();
      }).ToArray());
      Console.WriteLine("{\"ready\":true,\"handle\":" + editor.ToInt64() + ",\"pid\":" + editorPid +
        ",\"windows\":[" + ids + "]}");
      Console.Out.Flush();
      timer.Start();
      new Thread(delegate() {
        try { while (Console.ReadLine() != null) { } }
        finally { stopped = true; }
      }) { IsBackground = true }.Start();
    };
    FormClosing += delegate(object sender, FormClosingEventArgs args) {
      if (!closing) { args.Cancel = true; RequestRelease(); }
    };
    Screen screen = Screen.FromHandle(editor);
    Rect bounds; GetWindowRect(editor, out bounds);
    Location = new Point(Math.Max(screen.WorkingArea.Left,
      Math.Min(bounds.Left + (bounds.Right - bounds.Left - Width) / 2,
      screen.WorkingArea.Right - Width)), Math.Max(screen.WorkingArea.Top,
      Math.Min(bounds.Top + (bounds.Bottom - bounds.Top - Height) / 2,
      screen.WorkingArea.Bottom - Height)));
  }

  protected override void OnPaint(PaintEventArgs args) {
    base.OnPaint(args);
    float s = args.Graphics.DpiX / 96F;
    using (Pen pen = new Pen(border)) args.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    using (Brush brush = new SolidBrush(accent)) {
      args.Graphics.FillRectangle(brush, 1F, 1F, ClientSize.Width - 2, 3F * s);
      args.Graphics.FillRectangle(brush, 34F * s, 28F * s, 7F * s, 25F * s);
      args.Graphics.FillPolygon(brush, new PointF[] { new PointF(45F * s, 28F * s),
        new PointF(60F * s, 28F * s), new PointF(45F * s, 53F * s) });
    }
  }

  protected override bool ShowWithoutActivation { get { return true; } }

  protected override CreateParams CreateParams {
    get { CreateParams p = base.CreateParams; p.ClassStyle |= 0x00020000; return p; }
  }

  private bool SameEditor() {
    uint pid;
    return IsWindow(editor) && GetWindowThreadProcessId(editor, out pid) != 0 && pid == editorPid;
  }

  public void Restore() {
    foreach (IntPtr window in disabledWindows) {
      uint pid;
      if (IsWindow(window) && GetWindowThreadProcessId(window, out pid) != 0 && pid == editorPid) EnableWindow(window, true);
    }
    disabledWindows.Clear();
  }

  private void Finish() {
    closing = true;
    timer.Stop();
    Restore();
    Close();
  }

  private void RequestRelease() {
    string warning = spanish ? "La operación puede seguir en Premiere. Desactivar la protección no cancela los cortes. No edites la secuencia hasta que termine.\n\n¿Desactivar la protección?"
      : (portuguese ? "A operação pode continuar no Premiere. Liberar a proteção não cancela os cortes. Não edite a sequência até terminar.\n\nLiberar mesmo assim?"
      : "The Premiere operation may still be running. Releasing protection does not cancel cuts. Do not edit the sequence until it finishes.\n\nRelease anyway?");
    if (MessageBox.Show(this, warning, "DecNow", MessageBoxButtons.YesNo,
        MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes) Finish();
  }

  private static IntPtr FindEditor(out uint editorPid) {
    Dictionary<uint, List<IntPtr>> windows = new Dictionary<uint, List<IntPtr>>();
    EnumWindows(delegate(IntPtr window, IntPtr unused) {
      if (!IsWindowVisible(window) || GetWindow(window, 4U) != IntPtr.Zero) return true;
      Rect r;
      if (!GetWindowRect(window, out r) || r.Right - r.Left < 300 || r.Bottom - r.Top < 200) return true;
      uint pid;
      GetWindowThreadProcessId(window, out pid);
      IntPtr h = OpenProcess(0x1000, false, pid);
      if (h == IntPtr.Zero) return true;
      try {
        StringBuilder buf = new StringBuilder(32768);
        int size = buf.Capacity;
        if (QueryFullProcessImageName(h, 0, buf, ref size) &&
            Path.GetFileName(buf.ToString()).Equals(EditorExecutable, StringComparison.OrdinalIgnoreCase)) {
          if (!windows.ContainsKey(pid)) windows[pid] = new List<IntPtr>();
          windows[pid].Add(window);
        }
      } finally { CloseHandle(h); }
      return true;
    }, IntPtr.Zero);
    if (windows.Count != 1) throw new InvalidOperationException(
      "Use one visible Premiere instance and close its dialogs before continuing.");
    editorPid = 0; IntPtr chosen = IntPtr.Zero; long area = -1;
    foreach (KeyValuePair<uint, List<IntPtr>> pair in windows) {
      editorPid = pair.Key;
      foreach (IntPtr window in pair.Value) {
        Rect r; GetWindowRect(window, out r);
        long current = (long)(r.Right - r.Left) * (r.Bottom - r.Top);
        if (current > area) { chosen = window; area = current; }
      }
    }
    return chosen;
  }

  [STAThread]
  private static int Main(string[] args) {
    PremiereGuard form = null;
    try {
      Console.OutputEncoding = new UTF8Encoding(false);
      if (args.Length != 4 || (args[1] != "snapshot" && args[1] != "render" && args[1] != "apply"))
        throw new InvalidOperationException();
      Process parent = Process.GetProcessById(int.Parse(args[0]));
      uint editorPid; IntPtr editor = FindEditor(out editorPid);
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
      form = new PremiereGuard(parent, editor, editorPid, args[1], args[2] == "light", args[3] == "pt", args[3] == "es",
        Environment.GetEnvironmentVariable("DECNOW_PALETTE") ?? "warm");
      if (Type.GetType("Mono.Runtime") == null) form.Show(new EditorOwner(editor));
      Application.Run(form);
      return 0;
    } catch (Exception error) {
      Console.Error.WriteLine(error);
      Console.WriteLine("{\"error\":\"Could not protect Premiere. Use one visible instance and close its dialogs.\"}");
      return 1;
    } finally {
      if (form != null) form.Restore();
    }
  }

  private sealed class EditorOwner : IWin32Window {
    public IntPtr Handle { get; private set; }
    public EditorOwner(IntPtr handle) { Handle = handle; }
  }
}
