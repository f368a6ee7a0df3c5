/*
 * Drives the gate's output devices (barrier, horn, beacon) from entry decisions. Create picks one
 * transport from the config and falls back to the logging dry-run transport when the output is
 * disabled, the transport name is unknown, or construction throws. AllowEntry pulses the barrier
 * on a background task. DenyEntry sends the barrier's off command on the caller's thread, then
 * pulses the horn and beacon in the background. Every send goes through SafeSend, which serialises
 * transport access and logs failures instead of throwing; serial and TCP turn the command text
 * into bytes with ParseHex, while HTTP uses it as a URL.
 */
using System.IO.Ports;
using System.Net.Http;
using System.Net.Sockets;

namespace ParkingCapture;

/// <summary>
/// Sends nothing and only logs each command, so the rest of the gate logic runs unchanged with no
/// device attached.
/// </summary>
public sealed class NullTransport : IGateTransport
{
    private readonly Action<string> _log;
    public NullTransport(Action<string> log) => _log = log;
    public void Send(string command) => _log("[게이트출력:드라이런] " + command);
    public void Dispose() { }
}

public sealed class SerialTransport : IGateTransport
{
    private readonly SerialPort _port;
    private readonly object _lock = new();
    public SerialTransport(string portName, int baud)
    {
        _port = new SerialPort(portName, baud) { ReadTimeout = 500, WriteTimeout = 500 };
        // The port is opened in the constructor, so a bad port name or busy port throws inside
        // Create and triggers the dry-run fallback.
        _port.Open();
    }
    public void Send(string command)
    {
        var bytes = GateOutput.ParseHex(command);
        // A command with no hex digits produces zero bytes and is dropped here rather than
        // written.
        if (bytes.Length == 0) return;
        lock (_lock)
        {
            if (!_port.IsOpen) _port.Open();   // 단선 후 끊긴 상태면 재개방 시도
            _port.Write(bytes, 0, bytes.Length);
        }
    }
    public void Dispose() { try { _port.Dispose(); } catch { } }
}

public sealed class TcpTransport : IGateTransport
{
    private readonly string _host;
    private readonly int _port;
    public TcpTransport(string host, int port) { _host = host; _port = port; }
    public void Send(string command)
    {
        var bytes = GateOutput.ParseHex(command);
        if (bytes.Length == 0) return;
        // Each command opens and closes its own connection; if the connect does not finish within
        // 2000 ms, the TimeoutException reaches SafeSend and is logged there.
        using var client = new TcpClient();
        if (!client.ConnectAsync(_host, _port).Wait(2000))
            throw new TimeoutException($"TCP 연결 시간초과 {_host}:{_port}");
        using var stream = client.GetStream();
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }
    public void Dispose() { }
}

public sealed class HttpTransport : IGateTransport
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(3) };
    public void Send(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) return;
        // The response is disposed without checking its status code, so only timeouts and network
        // errors count as failures.
        using var resp = _http.GetAsync(command).GetAwaiter().GetResult();   // 고정 명령 URL
    }
    public void Dispose() { try { _http.Dispose(); } catch { } }
}

/// <summary>
/// 게이트 출력장치 퍼사드 — 입력(EdgeDetector/GateTracker)과 분리된 출력 전담모듈.
/// 연결된 장치(차단기/경적/경광등)는 설정의 활성/명령/타이밍 값으로 제어합니다.
/// 펄스(on → 대기 → off)는 Task.Run 발화 후 잊기 — 호출부를 블로킹하지 않습니다.
/// </summary>
public sealed class GateOutput : IGateOutput
{
    private readonly GateOutputConfig _cfg;
    private readonly IGateTransport _tx;
    private readonly Action<string> _log;
    private readonly object _txLock = new();   // 펄스(Task.Run)·거부(경보)가 동시에 와도 신호 인터리브 방지
    public bool Enabled => _cfg.Enabled;

    private GateOutput(GateOutputConfig cfg, IGateTransport tx, Action<string> log) { _cfg = cfg; _tx = tx; _log = log; }

    public static IGateOutput Create(GateOutputConfig cfg, Action<string> log)
    {
        IGateTransport tx;
        try
        {
            // A disabled config is forced to "null" whatever transport it names; matching ignores
            // case, e.g. "TCP" selects TcpTransport.
            var t = (cfg.Enabled ? cfg.Transport : "null").ToLowerInvariant();
            tx = t switch
            {
                "serial" => new SerialTransport(cfg.SerialPort, cfg.BaudRate),
                "tcp" => new TcpTransport(cfg.Host, cfg.TcpPort),
                "http" => new HttpTransport(),
                _ => new NullTransport(log),
            };
        }
        catch (Exception ex)
        {
            log("게이트 출력장치 초기화 실패(" + cfg.Transport + ") — 드라이런으로 전환: " + ex.Message);
            tx = new NullTransport(log);
        }
        return new GateOutput(cfg, tx, log);
    }

    public void AllowEntry()
    {
        if (!_cfg.Barrier.Enabled) return;
        // Returns at once; Pulse catches its own exceptions, so the discarded task never faults.
        _ = Task.Run(() => Pulse(_cfg.Barrier, _cfg.BarrierPulseMs, "차단기 개방"));
    }

    public void DenyEntry()
    {
        // Runs synchronously before the alarm tasks start, so the barrier's off command is issued
        // first.
        if (_cfg.Barrier.Enabled) SafeSend(_cfg.Barrier.Off, "차단기 닫힘유지");  // 차단기 "OFF" 트리거
        if (_cfg.Horn.Enabled) _ = Task.Run(() => Pulse(_cfg.Horn, _cfg.AlarmMs, "경적"));
        if (_cfg.Beacon.Enabled) _ = Task.Run(() => Pulse(_cfg.Beacon, _cfg.AlarmMs, "경광등"));
    }

    private void Pulse(GateChannelCmd ch, int holdMs, string what)
    {
        try
        {
            SafeSend(ch.On, what + " on");
            // Blocks a thread-pool thread for the hold time, with negative values clamped to 0.
            // The lock is taken per send, not for the whole pulse, so other commands can be sent
            // between on and off.
            Thread.Sleep(Math.Max(0, holdMs));
            SafeSend(ch.Off, what + " off");
        }
        catch (Exception ex) { _log("게이트출력 " + what + " 오류: " + ex.Message); }
    }

    private void SafeSend(string command, string what)
    {
        if (string.IsNullOrWhiteSpace(command)) return;
        try { lock (_txLock) _tx.Send(command); }
        catch (Exception ex) { _log("게이트출력 전송실패(" + what + "): " + ex.Message); }
    }

    /// <summary>HEX 문자열("FF 01 00" 또는 "FF,01" 또는 "ff01") → 바이트. 비HEX 문자는 무시.</summary>
    public static byte[] ParseHex(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return Array.Empty<byte>();
        // Example: "F 01" becomes "F01", which has an odd length and is padded to "0F01", giving {
        // 0x0F, 0x01 }.
        var clean = new string(s.Where(Uri.IsHexDigit).ToArray());
        if (clean.Length % 2 != 0) clean = "0" + clean;
        var bytes = new byte[clean.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = Convert.ToByte(clean.Substring(i * 2, 2), 16);
        return bytes;
    }

    public void Dispose() { try { _tx.Dispose(); } catch { } }
}
