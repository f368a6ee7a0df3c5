using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ParkingCapture;

/// <summary>
/// 대기시간 예측용 로컬 저장소 — 카메라별 점유 스냅샷(주차면→점유 대수)을 디스크(JSON)에 보관하고
/// 최근 창(window) 안의 출차 속도(대/시간)를 계산한다.
/// 위치: path 폴더(없으면 ConfigStore.Dir)/departures.json. 키는 API키 해시(키 원문은 남기지 않음).
/// </summary>
public sealed class LocalStore
{
    private sealed class Snapshot
    {
        public DateTime At { get; set; }
        public Dictionary<long, int> Occ { get; set; } = new();
    }

    private readonly object _lock = new();
    private readonly string _file;
    /// <summary>
    /// Maps a hashed API key to its snapshots. The whole map is persisted on every update.
    /// </summary>
    private readonly Dictionary<string, List<Snapshot>> _cams;

    public LocalStore(string? path)
    {
        string dir = string.IsNullOrWhiteSpace(path) ? ConfigStore.Dir : path!;
        Directory.CreateDirectory(dir);
        _file = Path.Combine(dir, "departures.json");
        // A missing file starts empty, and so does one that fails to parse. Other read errors
        // propagate from the constructor.
        try { _cams = File.Exists(_file) ? JsonSerializer.Deserialize<Dictionary<string, List<Snapshot>>>(File.ReadAllText(_file)) ?? new() : new(); }
        catch (JsonException) { _cams = new(); }   // 손상된 파일은 새로 시작
    }

    /// <summary>
    /// 이번 판독 결과를 스냅샷으로 추가하고 창(windowMinutes) 안의 출차 속도(대/시간)를 돌려준다.
    /// 출차 = 연속 스냅샷 사이 한 주차면의 점유 대수 감소(감소폭만큼 셈). 창 안 스냅샷이 2개 미만이면 null.
    /// </summary>
    public double? UpdateDepartureRate(string apiKey, IEnumerable<(long SpaceId, int OccupiedCount)> pairs, DateTime nowUtc, int windowMinutes)
    {
        var snap = new Snapshot { At = nowUtc };
        // A space listed twice keeps its last count.
        foreach (var (space, occ) in pairs) snap.Occ[space] = occ;
        var cutoff = nowUtc.AddMinutes(-windowMinutes);
        lock (_lock)
        {
            string key = KeyOf(apiKey);
            if (!_cams.TryGetValue(key, out var list)) _cams[key] = list = new();
            list.Add(snap);
            // Prunes every camera, not just this one. A camera with nothing left in the window
            // disappears from the file.
            foreach (var k in _cams.Keys.ToList())   // 창보다 오래된 스냅샷·빈 카메라 정리
            {
                _cams[k].RemoveAll(s => s.At < cutoff);
                if (_cams[k].Count == 0) _cams.Remove(k);
            }
            // Saved before the rate is computed, so the snapshot is kept even when the result is
            // null.
            Save();
            if (list.Count < 2) return null;
            // Sorted so each pair compared below is consecutive in time, whatever order the calls
            // arrived in.
            list.Sort((a, b) => a.At.CompareTo(b.At));
            double hours = (list[list.Count - 1].At - list[0].At).TotalHours;
            // If all snapshots share the same instant, the result is null instead of a division by
            // zero.
            if (hours <= 0) return null;
            int departures = 0;
            // Only spaces present in both adjacent snapshots count, and increases never offset
            // decreases. Example: a space at 3, 1, 2 over 30 minutes counts 2 departures, giving 4
            // per hour.
            for (int i = 1; i < list.Count; i++)
                foreach (var kv in list[i - 1].Occ)
                    if (list[i].Occ.TryGetValue(kv.Key, out int cur) && cur < kv.Value) departures += kv.Value - cur;
            return departures / hours;
        }
    }

    private static string KeyOf(string apiKey) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(apiKey ?? ""))).ToLowerInvariant()[..16];

    private void Save()
    {
        string tmp = _file + ".tmp";
        // The full JSON goes to the .tmp file first, so a failed write leaves the existing file
        // intact.
        File.WriteAllText(tmp, JsonSerializer.Serialize(_cams));
        if (File.Exists(_file)) File.Delete(_file);
        File.Move(tmp, _file);
    }
}
