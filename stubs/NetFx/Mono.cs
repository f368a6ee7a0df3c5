// 환경 보정(stand-in 영역): Mono/리눅스 전용. Windows(.NET Framework)에서는 원래 동작 그대로.
// 1) MonoNativeLoad — OpenCvSharpExtern.so는 자체 libjpeg/libpng를 품고 그 심볼을 공개하는데,
// Mono는 네이티브 라이브러리를 전역으로 올리므로 libgdiplus(시스템 libjpeg62)와 서로의 jpeg_* 심볼에 묶여
// 창이 뜬 프로세스에서 OpenCV JPEG 처리 시 프로세스가 죽는다. GDI+를 먼저 올린 뒤 OpenCV를 RTLD_DEEPBIND로 올려
// 각자 자기 라이브러리를 쓰게 한다.
// 2) MonoShell — Debian Mono 6.8의 Process.Start(url){UseShellExecute=true}는 xdg-open을 찾고도 실행하지 않고
// "Cannot find the specified file"을 던지므로, 브라우저 열기는 xdg-open을 직접 실행한다.
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ParkingCapture;

internal static class MonoNativeLoad
{
    private const int RTLD_LAZY = 1, RTLD_DEEPBIND = 8;

    /// <summary>Mono로 리눅스(유닉스)에서 실행 중인지.</summary>
    internal static bool MonoUnix => Type.GetType("Mono.Runtime") != null && Environment.OSVersion.Platform == PlatformID.Unix;

    [ModuleInitializer]
    internal static void Init()
    {
        if (!MonoUnix) return;
        var lib = Path.Combine(Path.GetDirectoryName(typeof(MonoNativeLoad).Assembly.Location)!, "libOpenCvSharpExtern.so");
        if (!File.Exists(lib)) return;
        using (new Bitmap(1, 1)) { }              // libgdiplus + 시스템 libjpeg 먼저
        dlopen(lib, RTLD_LAZY | RTLD_DEEPBIND);   // OpenCV는 내장 라이브러리에 묶임
    }

    [DllImport("libdl.so.2")]
    private static extern IntPtr dlopen(string file, int mode);
}

internal static class MonoShell
{
    /// <summary>기본 브라우저로 주소 열기(Windows: 셸 실행, Mono: xdg-open).</summary>
    public static void Open(string url)
    {
        if (MonoNativeLoad.MonoUnix)
            Process.Start(new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false })?.Dispose();
        else
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
    }
}
