using System.Text.Json;

namespace ParkingCapture;

/// <summary>
/// 진입/출구 이벤트의 내구성 있는 중계 큐(store-and-forward).
///
/// 문제: 신호처리 스레드가 ServerClient.PostGateAsync를 직접 호출하면 양품장에 일시 장애(또는
/// 방화벽·DNS 등)가 나는 순간 예외→catch→continue로 이벤트가 통째 유실되면서 세션이 생성되지
/// 않고, 그 결과를 쓰는 차단기·자동키오스크·디스플레이 갱신이 줄줄이 멎었습니다.
///
/// 해법: 이벤트를 디스크에 원자적으로(.tmp→Move) 적고 보냅니다. 보내기만 실패하면 파일을
/// 지우지 않고 남겨, FlushAsync로 순서대로 재전송합니다.
/// 전송이 성공한 이벤트만 처리 완료로 보고 파일을 지웁니다. 전송 중 예외가 나면 완료 처리하지 않습니다.
/// 차량 JPG의 Base64 사본을 함께 저장해, 재전송 성공 시 세션 사진으로 남깁니다.
/// </summary>
public static class GateEventQueue
{
    private static readonly string Dir = Path.Combine(ConfigStore.Dir, "gate_queue");
    private static readonly object _lock = new();
    private static long _seq;
    private const int MaxAgeDays = 3;           // 이보다 오래된 이벤트는 폐기
    private static int _flushing;               // 동시 재전송 방지

    private sealed class Item
    {
        public string ApiKey { get; set; } = "";
        public string Plate { get; set; } = "";
        public string Dir { get; set; } = "";
        public DateTime CapturedUtc { get; set; }
        public string? CarJpegB64 { get; set; }
        public long EnqueuedMs { get; set; }   // 폐기 판단용(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds)
    }

    /// <summary>이벤트를 큐 디스크에 원자적으로 기록(이 시점엔 유실 없음). 예외는 삼킴.</summary>
    public static void Enqueue(string apiKey, string plate, string dir, DateTime capturedUtc, byte[]? carJpeg)
    {
        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(Dir);
                var item = new Item
                {
                    ApiKey = apiKey, Plate = plate, Dir = dir, CapturedUtc = capturedUtc,
                    CarJpegB64 = carJpeg != null ? Convert.ToBase64String(carJpeg) : null,
                    EnqueuedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                };
                // Name is the 13-digit enqueue time in ms plus a per-process sequence, e.g.
                // 1700000000000_0042.json, so ordinal sort gives enqueue order even within one
                // millisecond.
                var name = $"{item.EnqueuedMs:D13}_{Interlocked.Increment(ref _seq):D4}.json";
                var tmp = Path.Combine(Dir, name + ".tmp");
                File.WriteAllText(tmp, JsonSerializer.Serialize(item));
                File.Move(tmp, Path.Combine(Dir, name));   // 원자적: 완전해 보이기 전엔 /스캔 대상 아님
            }
        }
        catch { /* 큐 기록 실패는 무시 — 본 전송은 진행 */ }
    }

    /// <summary>대기 건수(상태 진단용).</summary>
    public static int PendingCount()
    {
        try { return Directory.Exists(Dir) ? Directory.GetFiles(Dir, "*.json").Length : 0; }
        catch { return 0; }
    }

    /// <summary>
    /// 대기 이벤트를 시간순 재전송. 반환=성공 건수. 전송 실패(예외) 시 파일을 유지하고
    /// 중단(다음 기회에 재전송). 3일 초과는 폐기.
    /// </summary>
    public static async Task<int> FlushAsync(ServerClient client, Action<string>? log = null)
    {
        // Exchange returns the previous flag; 1 means another flush owns the files, so return 0
        // without touching them. The finally block always clears it.
        if (Interlocked.Exchange(ref _flushing, 1) == 1) return 0;   // 이미 진행 중
        try
        {
        string[] files;
        lock (_lock)
        {
            if (!Directory.Exists(Dir)) return 0;
            // Listed under the lock so a half-finished Enqueue is never seen; pending .tmp files
            // don't match *.json.
            files = Directory.GetFiles(Dir, "*.json");
        }
        if (files.Length == 0) return 0;
        Array.Sort(files, StringComparer.Ordinal);   // ms 선행 파일명 → 시간순

        // 3 days × 86,400,000 ms = 259,200,000 ms back from now, compared against enqueue time,
        // not capture time.
        long cutoff = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - MaxAgeDays * 86_400_000L;
        int sent = 0;
        foreach (var f in files)
        {
            Item? it;
            // Unreadable files are deleted so they cannot block every later event on each flush.
            try { it = JsonSerializer.Deserialize<Item>(File.ReadAllText(f)); }
            catch { TryDelete(f); continue; }   // 손상 파일은 제거
            if (it == null) { TryDelete(f); continue; }

            if (it.EnqueuedMs < cutoff)
            {
                log?.Invoke($"[게이트큐] {MaxAgeDays}일 초과 이벤트 폐기({it.Dir} {it.Plate})");
                TryDelete(f);
                continue;
            }

            try
            {
                // Any exception breaks the loop, so a later event is never sent ahead of an
                // earlier unsent one.
                var res = await client.PostGateAsync(it.ApiKey, it.Plate, it.Dir, it.CapturedUtc);
                if (res.SessionId > 0 && !string.IsNullOrEmpty(it.CarJpegB64))
                {
                    // 원 이벤트 시각의 차량크롭을 세션 사진으로(저장은 파일 지우기 전에)
                    try { PhotoStore.Save(res.SessionId, it.Dir == "in" ? "entry" : "exit", Convert.FromBase64String(it.CarJpegB64)); } catch { }
                }
                // The file is deleted only after a successful post; a failed photo save is
                // swallowed and does not keep the event.
                TryDelete(f);
                sent++;
            }
            catch
            {
                // 네트워크/서버 장애 → 이후도 실패할 확률이 높음. 남은 건 다음 기회로.
                break;
            }
        }
        if (sent > 0) log?.Invoke($"[게이트큐] 대기 이벤트 {sent}건 재전송(남은 {PendingCount()}건)");
        return sent;
        }
        finally { Interlocked.Exchange(ref _flushing, 0); }
    }

    private static void TryDelete(string f) { try { File.Delete(f); } catch { } }
}
