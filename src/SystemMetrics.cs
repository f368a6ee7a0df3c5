using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace ParkingCapture;

/// <summary>
/// 장비 지표(서버 보고용): CPU·메모리 사용률(%)과 NVIDIA GPU 상태.
/// Windows는 GetSystemTimes/GlobalMemoryStatusEx, 리눅스는 /proc/stat·/proc/meminfo, GPU는 nvidia-smi.
/// </summary>
public static class SystemMetrics
{
    /// <summary>GPU 사용률(%), 메모리 사용률(%), 온도(°C).</summary>
    public sealed record Gpu(double Util, double MemPct, double TempC);

    private static readonly object _cpuLock = new();
    private static ulong _prevIdle, _prevTotal;   // 직전 호출 시점의 누적 CPU 시간

    private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    /// <summary>직전 호출 이후 기계 전체 CPU 사용률(%). 첫 호출은 기준점을 잡고 부팅 이후 평균을 돌려준다.</summary>
    public static double CpuPercent()
    {
        try
        {
            var (idle, total) = IsWindows ? WinCpuTimes() : LinuxCpuTimes();
            lock (_cpuLock)
            {
                // Deltas are unsigned. On the first call the previous values are zero, so the
                // result is the average since boot. The lock keeps the read-and-replace of the
                // baseline paired across threads.
                ulong dIdle = idle - _prevIdle, dTotal = total - _prevTotal;
                _prevIdle = idle; _prevTotal = total;
                // Idle is clamped to the total so the subtraction cannot wrap. dTotal 1000 with
                // dIdle 750 gives 25.0.
                return dTotal == 0 ? 0 : Math.Round(100.0 * (dTotal - Math.Min(dIdle, dTotal)) / dTotal, 1);
            }
        }
        catch { return 0; }
    }

    /// <summary>물리 메모리 사용률(%).</summary>
    public static double MemPercent()
    {
        try
        {
            if (IsWindows)
            {
                // dwLength must be set before the call.
                var ms = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
                if (!GlobalMemoryStatusEx(ref ms) || ms.ullTotalPhys == 0) return 0;
                return Math.Round(100.0 * (ms.ullTotalPhys - ms.ullAvailPhys) / ms.ullTotalPhys, 1);
            }
            double total = 0, avail = 0;
            foreach (var line in File.ReadLines("/proc/meminfo"))
            {
                // Both values are in kB. Only their ratio is used, so the unit cancels.
                if (line.StartsWith("MemTotal:")) total = KbOf(line);
                else if (line.StartsWith("MemAvailable:")) avail = KbOf(line);
            }
            return total <= 0 ? 0 : Math.Round(100.0 * (total - avail) / total, 1);
        }
        catch { return 0; }
    }

    /// <summary>nvidia-smi로 첫 GPU 상태를 읽는다. nvidia-smi가 없거나 읽을 수 없으면 null.</summary>
    public static Gpu? GpuStat()
    {
        try
        {
            var psi = new ProcessStartInfo("nvidia-smi", "--query-gpu=utilization.gpu,memory.used,memory.total,temperature.gpu --format=csv,noheader,nounits")
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi);
            if (p == null) return null;
            // Reading starts before the wait so a full stdout pipe cannot stall the tool. stderr
            // is redirected but never read.
            var output = p.StandardOutput.ReadToEndAsync();        // 멈춘 도구도 5초 뒤 끊도록 기다림과 따로 읽는다
            if (!p.WaitForExit(5000)) { try { p.Kill(); } catch { } return null; }
            if (p.ExitCode != 0) return null;
            // Only the first line, the first GPU, is used.
            string line = output.Result.Split('\n')[0];
            var f = line.Split(',').Select(s => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN).ToArray();
            if (f.Length < 4 || f.Any(double.IsNaN)) return null;
            // Memory percent is used/total: 2048 of 8192 gives 25.0. A zero total gives 0.
            return new Gpu(f[0], f[2] > 0 ? Math.Round(100.0 * f[1] / f[2], 1) : 0, f[3]);
        }
        catch { return null; }   // nvidia-smi 없음(GPU 미장착)
    }

    private static double KbOf(string line) =>
        double.TryParse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>/proc/stat 첫 줄(cpu user nice system idle iowait irq softirq steal …): (idle+iowait, 합계).</summary>
    private static (ulong idle, ulong total) LinuxCpuTimes()
    {
        using var r = new StreamReader("/proc/stat");
        // Skip(1) drops the "cpu" label. Take(8) stops at steal, leaving out the guest fields,
        // which the kernel already counts inside user and nice.
        var f = (r.ReadLine() ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(ulong.Parse).ToArray();
        ulong total = 0;
        foreach (var v in f) total += v;
        // Idle time includes iowait. A short line without an iowait field uses idle alone.
        return (f[3] + (f.Length > 4 ? f[4] : 0), total);
    }

    /// <summary>GetSystemTimes: kernel 시간에 idle이 포함되므로 합계 = kernel + user.</summary>
    private static (ulong idle, ulong total) WinCpuTimes()
    {
        if (!GetSystemTimes(out var idle, out var kernel, out var user)) throw new InvalidOperationException("GetSystemTimes 실패");
        return (idle, kernel + user);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out ulong idleTime, out ulong kernelTime, out ulong userTime);

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        /// <summary>
        /// Field order and types follow the native struct layout and must not be reordered.
        /// </summary>
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);
}
