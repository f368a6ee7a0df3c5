// 환경 보정(stand-in 영역): Mono/리눅스 전용. OpenCvSharpExtern.so는 자체 libjpeg/libpng를 품고 그 심볼을 공개하는데,
// Mono는 네이티브 라이브러리를 전역으로 올리므로 libgdiplus(시스템 libjpeg62)와 서로의 jpeg_* 심볼에 묶여
// 창이 뜬 프로세스에서 OpenCV JPEG 처리 시 프로세스가 죽는다. GDI+를 먼저 올린 뒤 OpenCV를 RTLD_DEEPBIND로 올려
// 각자 자기 라이브러리를 쓰게 한다. Windows(.NET Framework)에서는 아무것도 하지 않는다.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ParkingCapture;

internal static class MonoNativeLoad
{
    private const int RTLD_LAZY = 1, RTLD_DEEPBIND = 8;

    [ModuleInitializer]
    internal static void Init()
    {
        if (Type.GetType("Mono.Runtime") == null || Environment.OSVersion.Platform != PlatformID.Unix) return;
        var lib = Path.Combine(Path.GetDirectoryName(typeof(MonoNativeLoad).Assembly.Location)!, "libOpenCvSharpExtern.so");
        if (!File.Exists(lib)) return;
        using (new Bitmap(1, 1)) { }              // libgdiplus + 시스템 libjpeg 먼저
        dlopen(lib, RTLD_LAZY | RTLD_DEEPBIND);   // OpenCV는 내장 라이브러리에 묶임
    }

    [DllImport("libdl.so.2")]
    private static extern IntPtr dlopen(string file, int mode);
}
