using System.Diagnostics;
using Microsoft.Win32;

namespace ParkingCapture;

/// <summary>
/// 트레이(로그 뷰어) 실행과 로그온 자동시작 등록.
/// - Launch: 이 exe를 --tray로 띄운다. 이미 떠 있으면 새 사본이 스스로 종료(TrayApp 단일 인스턴스).
/// - SetAutostart: 현재 사용자 Run 키(HKCU)에 --tray 실행을 등록/해제.
/// Mono(리눅스)에서는 exe를 직접 실행할 수 없으므로 mono를 거쳐 실행한다.
/// </summary>
public static class TrayLauncher
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "ParkingCaptureTray";

    /// <summary>이 프로그램 exe 경로(Mono에서도 mono 바이너리가 아닌 ParkingCapture.exe).</summary>
    internal static string ExePath =>
        System.Reflection.Assembly.GetEntryAssembly()?.Location is { Length: > 0 } p ? p : Path.Combine(AppContext.BaseDirectory, "ParkingCapture.exe");

    /// <summary>이 exe를 주어진 인수로 새 프로세스로 띄운다(Mono면 mono "exe" 인수).</summary>
    internal static Process? StartSelf(string args)
    {
        var psi = MonoNativeLoad.MonoUnix
            ? new ProcessStartInfo("mono", $"\"{ExePath}\" {args}".TrimEnd())
            : new ProcessStartInfo(ExePath, args);
        psi.UseShellExecute = false;
        psi.WorkingDirectory = AppContext.BaseDirectory;
        return Process.Start(psi);
    }

    /// <summary>트레이 실행(이미 실행 중이면 새 사본이 바로 종료됨). 실패해도 호출부를 막지 않는다.</summary>
    public static void Launch()
    {
        // Dispose only frees the process handle; the tray process keeps running.
        try { StartSelf("--tray")?.Dispose(); }
        catch (Exception ex) { FileLog.Write("[트레이] 실행 실패: " + ex.Message); }
    }

    /// <summary>로그온 시 트레이 자동실행 등록(true) / 해제(false).</summary>
    public static void SetAutostart(bool enable)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            if (k == null) return;
            // The path is quoted so that a path with spaces survives when Windows runs the value.
            if (enable) k.SetValue(RunValue, (MonoNativeLoad.MonoUnix ? $"mono \"{ExePath}\"" : $"\"{ExePath}\"") + " --tray");
            else if (k.GetValue(RunValue) != null) k.DeleteValue(RunValue, false);
        }
        catch (Exception ex) { FileLog.Write("[트레이] 자동실행 " + (enable ? "등록" : "해제") + " 실패: " + ex.Message); }
    }
}
