/*
 * Restarts the ParkingCapture Windows service by writing a batch script into the config directory
 * and launching it through cmd.exe without waiting, so the stop and start steps run in a process
 * apart from the caller.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ParkingCapture;

public static class SelfHeal
{
    public static bool RestartService(Action<string>? log = null)
    {
        // Interactive sessions skip the restart and return false; only the non-interactive path
        // writes and runs the script.
        if (Environment.UserInteractive)
        {
            log?.Invoke("자가복구: 카메라 장기 무응답 — 대화형 모드에선 자동 재시작을 생략합니다(수동으로 앱/서비스 재시작 권장)");
            return false;
        }
        try
        {
            // The script waits a second, requests a stop, polls up to 30 times at one-second
            // intervals for STOPPED, force-kills the executable if it never stops, then starts the
            // service and deletes itself.
            var bat = "@echo off\r\n" +
                      "timeout /t 1 /nobreak >nul\r\n" +
                      "sc stop \"ParkingCapture\" >nul 2>&1\r\n" +
                      "for /L %%i in (1,1,30) do (\r\n" +
                      "  sc query \"ParkingCapture\" | find \"STOPPED\" >nul && goto stopped\r\n" +
                      "  timeout /t 1 /nobreak >nul\r\n" +
                      ")\r\n" +
                      "taskkill /IM ParkingCapture.exe /F >nul 2>&1\r\n" +
                      ":stopped\r\n" +
                      "timeout /t 1 /nobreak >nul\r\n" +
                      "sc start \"ParkingCapture\" >nul 2>&1\r\n" +
                      "del \"%~f0\"\r\n";
            string dir = ConfigStore.Dir;
            Directory.CreateDirectory(dir);
            string batPath = Path.Combine(dir, "selfheal_restart.bat");
            File.WriteAllText(batPath, bat, System.Text.Encoding.Default);
            var psi = new ProcessStartInfo("cmd.exe", "/c \"" + batPath + "\"")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // True means only that the script was launched, not that the restart succeeded.
            Process.Start(psi);
            log?.Invoke("자가복구: 캡처 서비스 재시작을 실행합니다(누수 세션 정리) — 잠시 후 자동 재개됩니다");
            return true;
        }
        catch (Exception ex) { log?.Invoke("자가복구 재시작 실패: " + ex.Message); return false; }
    }
}
