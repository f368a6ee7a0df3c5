using System;
using System.Windows.Forms;

namespace ParkingCapture;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Runs before any mode branch, so the LPR test, service and UI modes all start with it.
        FrameCapture.InitFfmpeg();

        // 차량번호판 인식 단독 테스트: ParkingCaptureGui.exe lpr-test <이미지경로> [nopause]
        // -> UI를 열지 않고 즉시 종료.
        if (args.Length >= 2 && args[0] == "lpr-test")
        {
            bool pause = !args.Contains("nopause");
            bool wantOcr = args.Contains("ocr");
            // "vote" takes precedence, and the pause and ocr flags are then ignored.
            if (args.Contains("vote")) { LprTest.RunVote(args[1], 20); return; }
            LprTest.Run(args[1], pause, wantOcr);
            return;
        }
        // 서비스 모드 — WinForms 안 띄움
        if (args.Contains("--service"))
        {
            // Returns before the crash handlers below are installed, so service mode never writes
            // gui-crash.log.
            ServiceHost.Run(args);
            return;
        }
        // v0.9.31: 처리되지 않은 UI 스레드 예외로 앱이 종료되지 않도록 잡아서 기록.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => LogCrash("ui", e.Exception);
        // ExceptionObject need not be an Exception; the cast then gives null and the log line
        // carries no exception text.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => LogCrash("domain", e.ExceptionObject as Exception);
        if (args.Contains("--tray"))
        {
            // A second tray instance exits silently.
            if (!TrayApp.TryAcquireSingleInstance())
                return;
            ApplicationConfiguration.Initialize();
            // The default font can only be set before the first window is created.
            SafeSetDefaultFont();
            UiTheme.InitDarkMode();
            new Krypton.Toolkit.KryptonManager { GlobalPaletteMode = Krypton.Toolkit.PaletteMode.MicrosoftOffice2016DarkGray, GlobalApplyToolstrips = true };
            System.Windows.Forms.Application.Run(new TrayApp());
        }
        else
        {
            ApplicationConfiguration.Initialize();
            SafeSetDefaultFont();
            UiTheme.InitDarkMode();
            new Krypton.Toolkit.KryptonManager { GlobalPaletteMode = Krypton.Toolkit.PaletteMode.MicrosoftOffice2016DarkGray, GlobalApplyToolstrips = true };
            System.Windows.Forms.Application.Run(new MainForm());
        }
    }

    /// <summary>v0.9.93: 폰트가 없는 PC에서 SetDefaultFont가 예외로 튕김 방지.
    /// 실패하면 시스템 기본 폰트로 계속 진행합니다.</summary>
    static void SafeSetDefaultFont()
    {
        try { Application.SetDefaultFont(new System.Drawing.Font("Segoe UI", 9f)); }
        catch
        {
            try { Application.SetDefaultFont(System.Drawing.SystemFonts.MessageBoxFont ?? System.Drawing.SystemFonts.DefaultFont); }
            catch { /* 어떤 상황에서도 SetDefaultFont 실패가 프로그램 시작을 막아서는 안 됨 */ }
        }
    }

    /// <summary>v0.9.31: 처리되지 않은 예외를 gui-crash.log에 기록.</summary>
    static void LogCrash(string src, Exception? ex)
    {
        try
        {
            // Appends so earlier crashes are kept. A logging failure is swallowed so the handler
            // itself never throws.
            System.IO.File.AppendAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "gui-crash.log"), $"[{System.DateTime.Now:yyyy-MM-dd HH:mm:ss}] {src}: {ex}\n\n");
        }
        catch { }
    }
}
