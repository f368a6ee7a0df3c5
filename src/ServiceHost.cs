using System.ServiceProcess;

namespace ParkingCapture;

/// <summary>
/// 서비스 모드(--service): 설정을 읽어 캡처 스케줄러를 돌리고, 3시간마다 무인 업데이트를 적용한다. 로그는 service.log.
/// - Windows 서비스 관리자가 띄우면(비대화형) ServiceBase("ParkingCapture")로 동작.
/// - 그 외(콘솔 실행, 리눅스의 sc 대리 실행 등)는 일반 장기 실행 프로세스 — SIGTERM/Ctrl+C/프로세스 종료 시 스케줄러를 정리하고 끝낸다.
/// </summary>
public static class ServiceHost
{
    public const string ServiceName = "ParkingCapture";

    public static void Run(string[] args)
    {
        // ServiceBase.Run is valid only when the service manager started the process. A console or
        // non-Windows launch uses the wait loop below instead.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT && !Environment.UserInteractive)
        {
            ServiceBase.Run(new WinService());
            return;
        }
        var host = new Host();
        using var stop = new ManualResetEventSlim();
        // Unix signals take priority. Ctrl+C is hooked only when they are unavailable, and
        // e.Cancel keeps the process alive so Stop runs normally.
        if (!HookUnixSignals(stop.Set))
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        // ProcessExit may fire without the main thread returning from Wait, so Stop is called here
        // as well. A second call from the main thread is a no-op.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { stop.Set(); host.Stop(); };   // 창 닫힘/로그오프 등
        host.Start();
        stop.Wait();
        host.Stop();
    }

    /// <summary>Mono: Mono.Posix의 UnixSignal로 SIGTERM/SIGINT를 받는다(리플렉션 — Windows 빌드에 참조를 두지 않음).</summary>
    private static bool HookUnixSignals(Action onSignal)
    {
        // The assembly-qualified suffix lets Type.GetType load Mono.Posix at run time without a
        // compile-time reference.
        const string Asm = ", Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756";
        try
        {
            if (!MonoNativeLoad.MonoUnix) return false;
            var sigType = Type.GetType("Mono.Unix.UnixSignal" + Asm);
            var numType = Type.GetType("Mono.Unix.Native.Signum" + Asm);
            if (sigType == null || numType == null) return false;
            var signals = Array.CreateInstance(sigType, 2);
            signals.SetValue(Activator.CreateInstance(sigType, Enum.Parse(numType, "SIGTERM")), 0);
            signals.SetValue(Activator.CreateInstance(sigType, Enum.Parse(numType, "SIGINT")), 1);
            var waitAny = sigType.GetMethod("WaitAny", new[] { signals.GetType() });
            if (waitAny == null) return false;
            new Thread(() =>
            {
                // Blocks until either SIGTERM or SIGINT arrives. The thread is background, so it
                // never keeps the process alive.
                waitAny.Invoke(null, new object[] { signals });
                FileLog.Write("[서비스] 종료 신호 수신");
                onSignal();
            }) { IsBackground = true, Name = "signal-wait" }.Start();
            return true;
        }
        catch { return false; }
    }

    /// <summary>Windows 서비스 관리자용 껍데기.</summary>
    private sealed class WinService : ServiceBase
    {
        private readonly Host _host = new();
        public WinService() { ServiceName = ServiceHost.ServiceName; CanStop = true; CanShutdown = true; }
        protected override void OnStart(string[] args) => _host.Start();
        /// <summary>
        /// The 30 s extension covers the 25 s scheduler wait in Host.Stop.
        /// </summary>
        protected override void OnStop() { RequestAdditionalTime(30_000); _host.Stop(); }
        protected override void OnShutdown() => _host.Stop();
    }

    /// <summary>스케줄러 + 업데이트 루프. Stop은 여러 번 불러도 한 번만 정리.</summary>
    private sealed class Host
    {
        private static readonly TimeSpan UpdateEvery = TimeSpan.FromHours(3);
        private readonly CancellationTokenSource _cts = new();
        private CaptureScheduler? _scheduler;
        private int _stopped;

        public void Start()
        {
            var cfg = ConfigStore.Load();
            FileLog.Write($"[서비스] 시작 v{UpdateChecker.CurrentVersion} (pid {Environment.ProcessId}, 카메라 {cfg.Cameras.Count}대, 설정 {ConfigStore.Dir})");
            // 서비스는 미리보기 화면이 없으므로 프레임 콜백은 쓰지 않는다.
            _scheduler = new CaptureScheduler(cfg, FileLog.Write, static (_, _) => { }, null, isGui: false);
            _scheduler.Start();
            // Not awaited. UpdateLoopAsync catches its own check errors, and cancellation ends it
            // at the next delay.
            _ = Task.Run(() => UpdateLoopAsync(_cts.Token));
        }

        /// <summary>시작 시 1회 + 3시간마다 무인 업데이트(서버 주소는 매번 config에서).
        /// 설치된 서비스는 교체 배치가 sc stop/start로 재기동하므로 Relaunch 값은 쓰이지 않는다 — 기본값 Gui.</summary>
        private static async Task UpdateLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try { await UpdateChecker.CheckSilentAsync(ConfigStore.Load().ServerBaseUrl, FileLog.Write, UpdateChecker.Relaunch.Gui); }
                catch (Exception ex) { FileLog.Write("[업데이트] 확인 실패: " + ex.Message); }
                // Cancelling stops only the wait. A check already in progress runs to completion.
                try { await Task.Delay(UpdateEvery, token); } catch (OperationCanceledException) { break; }
            }
        }

        public void Stop()
        {
            // The exchange makes cleanup run once, even when ProcessExit and the main thread call
            // Stop at the same time.
            if (Interlocked.Exchange(ref _stopped, 1) != 0) return;
            _cts.Cancel();
            try
            {
                if (_scheduler is { } s && !s.StopAsync().Wait(TimeSpan.FromSeconds(25)))
                    FileLog.Write("[서비스] 스케줄러 정지 대기 시간 초과 — 그대로 종료");
            }
            catch (Exception ex) { FileLog.Write("[서비스] 정지 중 오류: " + ex.Message); }
            FileLog.Write("[서비스] 종료");
        }
    }
}
