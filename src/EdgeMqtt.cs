using System.Text;
using System.Text.Json;
using MQTTnet;
using MQTTnet.Client;

namespace ParkingCapture;

/// <summary>
/// 엣지 ↔ 서버 실시간 연결 (MQTT).
/// ① 이 장치가 맡은 카메라별 명령(제어·사진 요청)을 구독하고,
/// ② 되돌려야 할 응답(사진)을 답장 발송한다.
/// 연결이 끊기면 자동으로 다시 잇는다. (서버가 꺼져 있으면 로그만 남기고 넘어감)
/// </summary>
public sealed class EdgeMqtt : IDisposable
{
    private readonly string _host;
    private readonly int _port;
    private readonly bool _tls;
    private readonly string _user, _pass;
    private readonly byte[] _e2eKey;     // 명령·응답 암호화 키 (서버 데이터 교환, dataexchange)
    private readonly List<long> _cameraIds;
    private readonly Action<string> _log;
    private readonly Action<long, string> _onControl;   // (camera_id, run|stop)
    private readonly Func<long, long, string, Task> _onPhoto; // (camera_id, session_id, which) 응답 발행 — 신규 입차(now)도 지원
    private readonly Func<long, string, string, Task>? _onVehiclePhoto; // 차량사진 요청 (camera_id, req_id, plate)

    private IMqttClient? _client;
    private MqttClientOptions _opts;
    private volatile bool _stopping;

    public EdgeMqtt(string host, int port, bool tls, string user, string pass, string e2eKey,
                    IEnumerable<long> cameraIds, Action<string> log,
                    Action<long, string> onControl, Func<long, long, string, Task> onPhoto,
                    Func<long, string, string, Task>? onVehiclePhoto = null)
    {
        _host = host; _port = port; _tls = tls; _user = user; _pass = pass;
        _e2eKey = MqttCrypto.ParseKey(e2eKey);
        // Non-positive ids are dropped and duplicates removed, so each camera is subscribed once.
        // An empty list connects but subscribes to nothing.
        _cameraIds = cameraIds.Where(id => id > 0).Distinct().ToList();
        _log = log; _onControl = onControl; _onPhoto = onPhoto;
        _onVehiclePhoto = onVehiclePhoto;
    }

    public async Task StartAsync()
    {
        var factory = new MqttFactory();
        _client = factory.CreateMqttClient();

        // 재연결 가능한 고유 ID(클라이언트ID 충돌 방지). 브로커 제한(40자) 고려.
        string cid = $"edge-{Environment.MachineName}-{Guid.NewGuid():N}";
        // The GUID adds 32 hex characters. With a 5-character machine name the ID is 43
        // characters, so the cut drops the last 3 GUID characters.
        if (cid.Length > 40) cid = cid[..40];

        var b = new MqttClientOptionsBuilder()
            .WithTcpServer(_host, _port)
            .WithCredentials(_user, _pass)
            .WithClientId(cid)
            .WithKeepAlivePeriod(TimeSpan.FromSeconds(30))
            .WithCleanSession(true);
        if (_tls) b = b.WithTls();
        _opts = b.Build();

        _client.ApplicationMessageReceivedAsync += OnMessage;

        _client.ConnectedAsync += async _ =>
        {
            foreach (long id in _cameraIds)
            {
                // 명령 전용으로 분리된 토픽만 구독한다 (예: parking/cmd/cam/{id}/control).
                // 명령은 암호화되어 오고(E2E, 키=서버 데이터 교환), 수신 시 복호화한다.
                var sub = new MqttClientSubscribeOptionsBuilder()
                    .WithTopicFilter(f => f.WithTopic($"parking/cmd/cam/{id}/#"))
                    .Build();
                await _client.SubscribeAsync(sub);
            }
            _log($"서버 실시간 연결됨 — 카메라 {_cameraIds.Count}대 명령 구독");
        };

        _client.DisconnectedAsync += async _ =>
        {
            // Set by StopAsync, so a deliberate shutdown does not trigger a reconnect.
            if (_stopping) return;
            await Task.Delay(5000); // 과도한 재시도 방지
            try { if (_opts is not null) await _client.ConnectAsync(_opts); }
            catch (Exception ex) { _log($"서버 실시간 재연결 실패: {ex.Message}"); }
        };

        try { await _client.ConnectAsync(_opts); }
        catch (Exception ex) { _log($"서버 실시간 연결 없이 계속합니다: {ex.Message}"); }
    }

    // 토픽: parking/cmd/cam/{camera_id}/control (명령) | /photo (사진 요청) — 명령만 구독.
    // 페이로드는 서버가 데이터 교환 키로 암호화해 보낸 것.
    private async Task OnMessage(MqttApplicationMessageReceivedEventArgs e)
    {
        try
        {
            string[] parts = e.ApplicationMessage.Topic.Split('/');
            // Expected segments are parking/cmd/cam/{id}/{kind}: the camera id is index 3 and the
            // kind is index 4.
            if (parts.Length < 5) return;
            if (!long.TryParse(parts[3], out long camId)) return;
            string kind = parts[4];

            // A wrong key, a bad payload or invalid JSON throws here and is only logged below.
            string json = MqttCrypto.Decrypt(
                _e2eKey, Encoding.UTF8.GetString(e.ApplicationMessage.PayloadSegment));
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (kind == "control")
            {
                // A missing or null "control" value is treated as "run".
                string action = root.TryGetProperty("control", out var v) ? (v.GetString() ?? "run") : "run";
                _onControl(camId, action);
            }
            else if (kind == "photo")
            {
                // A missing or null "which" value is treated as "entry".
                string which = root.TryGetProperty("which", out var w) ? (w.GetString() ?? "entry") : "entry";

                // 차량사진: req_id · plate 가 모두 있어야 처리한다.
                if (which == "vehicle")
                {
                    if (_onVehiclePhoto == null) return;
                    string reqId = root.TryGetProperty("req_id", out var r) ? (r.GetString() ?? "") : "";
                    string plate = root.TryGetProperty("plate", out var p) ? (p.GetString() ?? "") : "";
                    if (reqId.Length == 0 || plate.Length == 0) return;
                    await _onVehiclePhoto(camId, reqId, plate);
                    return;
                }

                // entry/exit = 입·출차 사진, now = 신규 입차를 위한 최신 스냅샷.
                // 둘 다 session_id 를 되돌려 보낸다.
                if (which != "entry" && which != "exit" && which != "now") return;
                // A missing or non-integer session_id is sent back as 0.
                long sid = root.TryGetProperty("session_id", out var s) && s.TryGetInt64(out long id) ? id : 0;
                await _onPhoto(camId, sid, which);
            }
        }
        catch (Exception ex) { _log($"서버 신호 처리 오류: {ex.Message}"); }
    }

    public async Task StopAsync()
    {
        // This must be set before disconnecting, or the disconnect handler would try to reconnect.
        _stopping = true;
        if (_client is not null)
        {
            try { await _client.DisconnectAsync(); } catch { }
            _client.Dispose(); _client = null;
        }
    }

    public void Dispose() => _client?.Dispose();
}
