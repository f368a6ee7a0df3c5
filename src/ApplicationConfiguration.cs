namespace ParkingCapture;

/// <summary>.NET 6+ SDK가 WinForms 앱에 생성해 주는 초기화 — net48용으로 직접 작성.</summary>
internal static class ApplicationConfiguration
{
    /// <summary>
    /// Must run before any form is created, because SetCompatibleTextRenderingDefault throws once a
    /// window exists.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
