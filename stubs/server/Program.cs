// Stand-in for the parking server, which is not available on these machines. It serves only the endpoints that
// ParkingCapture calls (src/ServerClient.cs, src/UpdateChecker.cs),
// keeps all state in memory, and is seeded from seed.json beside it (or --data PATH). Always bound to 127.0.0.1.
//   dotnet run --project stubs/server -- --urls http://127.0.0.1:8000 [--data seed.json]
//                                        [--update-dir DIR] [--update-version X.Y.Z]
// Without --urls it listens on 127.0.0.1:8000. Relative --data/--update-dir paths are taken from the working
// directory (under `dotnet run` that is stubs/server); the seed's update.dir is taken from the data file's folder.
// Update folder: its files (except VERSION) are the payload; the version is its VERSION file, else --update-version,
// else the seed's update.version. Errors answer FastAPI-style {"detail": "..."}.
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

// Builds a minimal ASP.NET Core app from a JSON seed: after Db.Check validates it, each seed
// plate's unpaid entries become unpaid Session records numbered from 5001. Operator routes look up
// the Bearer token that the login route stores with an expiry. Where a lot or camera is named,
// they also check that the operator owns its lot. Camera routes find their camera by the X-API-Key
// header and change its fields under the shared lock L. Pkg rebuilds the update zip, its SHA-256
// and the per-file manifest only when a signature of version, paths, sizes and write times
// changes.
var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;

// Keep the port(s) asked for with --urls (or ASPNETCORE_URLS), but only ever on 127.0.0.1 over http.
var ports = (cfg["urls"] ?? "http://127.0.0.1:8000").Split(';', StringSplitOptions.RemoveEmptyEntries)
    .Select(u => new Uri(u.Trim().Replace("://*", "://x").Replace("://+", "://x")).Port).Distinct();
builder.WebHost.UseSetting("urls", string.Join(';', ports.Select(p => $"http://127.0.0.1:{p}")));
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

var J = new JsonSerializerOptions
{
    PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, PropertyNameCaseInsensitive = true,
    IncludeFields = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true,
    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,   // Korean as is
};
var projectDir = typeof(Db).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
    .FirstOrDefault(a => a.Key == "ProjectDir")?.Value ?? AppContext.BaseDirectory;
var dataPath = Path.GetFullPath(cfg["data"] ?? Path.Combine(projectDir, "seed.json"));
var db = JsonSerializer.Deserialize<Db>(File.ReadAllText(dataPath), J) ?? throw new Exception("empty data file");
db.Check();
var sessions = db.Plates.SelectMany(p => p.Unpaid.Select(u => new Session
{
    LotId = u.LotId, Plate = Norm(p.Plate), Amount = u.Amount, Paid = false,
    EnteredAt = u.EnteredAt ?? DateTimeOffset.UtcNow, ExitedAt = u.ExitedAt ?? DateTimeOffset.UtcNow,
})).ToList();
for (int i = 0; i < sessions.Count; i++) sessions[i].Id = 5001 + i;
long nextSessionId = 5001 + sessions.Count, nextSpaceId = db.Cameras.SelectMany(c => c.Spaces).Select(s => s.Id ?? 0).DefaultIfEmpty(0).Max() + 1;
var tokens = new Dictionary<string, (Operator op, DateTime exp)>();
var kioskTokens = new Dictionary<string, (long lotId, int freeMinutes, string? merchant)>();
var updDirSetting = cfg["update-dir"] ?? db.Update.Dir;
var updDir = string.IsNullOrWhiteSpace(updDirSetting) ? null : Path.GetFullPath(updDirSetting, cfg["update-dir"] != null ? Environment.CurrentDirectory : Path.GetDirectoryName(dataPath)!);
Package? pkg = null;
var L = new object();   // one lock around all state

var app = builder.Build();
app.Use(async (ctx, next) =>
{
    await next();
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}");
});
Console.WriteLine($"[parking-server stub] data {dataPath}; {db.Operators.Count} operators, {db.Lots.Count} lots, {db.Cameras.Count} cameras; update folder: {updDir ?? "(none)"}");

// ---------------------------------------------------------------- helpers
IResult Ok(object o) => Results.Json(o, J);
IResult Err(int code, string detail) => Results.Json(new { detail }, J, statusCode: code);
IResult NoAuth(string detail) => Err(401, detail);
IResult BadKey() => Err(401, "유효하지 않은 카메라 API 키입니다.");
IResult Unprocessable(string detail) => Err(422, detail);

Operator? Op(HttpRequest r)
{
    var h = r.Headers.Authorization.ToString();
    if (!h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
    var t = h[7..].Trim();
    lock (L)
    {
        if (tokens.TryGetValue(t, out var e) && e.exp > DateTime.UtcNow) return e.op;
        tokens.Remove(t);
        return null;
    }
}
IResult OpFail(HttpRequest r) => NoAuth(r.Headers.Authorization.Count == 0 ? "로그인이 필요합니다." : "로그인이 만료되었습니다. 다시 로그인하세요.");
Camera? Cam(HttpRequest r)
{
    var k = r.Headers["X-API-Key"].ToString();
    return k.Length == 0 ? null : db.Cameras.FirstOrDefault(c => c.ApiKey == k);
}
Lot LotOf(Camera c) => db.Lots.First(l => l.Id == c.LotId);
bool Owns(Operator op, Camera c) => LotOf(c).OwnerId == op.Id;
int? Minutes(Camera c) => c.LastSeen is { } t ? (int)(DateTime.UtcNow - t).TotalMinutes : null;
// One-shot commands are delivered once, then the camera is back to its standing state.
string Control(Camera c)
{
    var ctl = c.Control is "" or "run" ? (c.IngestEnabled ? "run" : "pause") : c.Control;
    if (ctl is "reload" or "restart" or "uninstall") c.Control = "run";
    return ctl;
}
async Task<T?> Body<T>(HttpRequest r) where T : class
{
    try { return await r.ReadFromJsonAsync<T>(J); } catch { return null; }
}
async Task<IFormCollection?> Form(HttpRequest r)
{
    if (!r.HasFormContentType) return null;
    try { return await r.ReadFormAsync(); } catch { return null; }
}
async Task<byte[]?> FileBytes(IFormCollection f, string name)
{
    if (f.Files.GetFile(name) is not { Length: > 0 } file) return null;
    using var ms = new MemoryStream();
    await file.CopyToAsync(ms);
    return ms.ToArray();
}
DateTimeOffset? When(IFormCollection f) => DateTimeOffset.TryParse(f["captured_at"].ToString(), out var t) ? t : null;
double? Num(IFormCollection f, string name) =>
    double.TryParse(f[name].ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;
bool Polygon(List<List<double>>? pts) => pts is { Count: >= 3 } && pts.All(p => p is { Count: 2 });
void Cap<T>(List<T> list, T item) { list.Add(item); if (list.Count > 200) list.RemoveAt(0); }

object CameraDto(Camera c)
{
    var lot = LotOf(c);
    return new
    {
        id = c.Id, name = c.Name, api_key = c.ApiKey, lot_id = lot.Id, lot_name = lot.Name, zone_name = c.ZoneName,
        manager_username = db.Operators.First(o => o.Id == lot.OwnerId).Email, last_frame_minutes = Minutes(c),
        ingest_enabled = c.IngestEnabled, rtsp_url = c.RtspUrl, rtsp_enabled = c.RtspEnabled, capture_color = c.CaptureColor,
        assigned_ips = c.AssignedIps, capture_interval_sec = c.CaptureIntervalSec,
    };
}

// ---------------------------------------------------------------- operator (Bearer token)
app.MapPost("/api/operator/login", async (HttpRequest r) =>
{
    var f = await Form(r);
    string user = f?["username"].ToString().Trim() ?? "", pass = f?["password"].ToString() ?? "";
    if (user.Length == 0 || pass.Length == 0) return Unprocessable("username 과 password 를 form 으로 보내야 합니다.");
    var op = db.Operators.FirstOrDefault(o => o.Email.Equals(user, StringComparison.OrdinalIgnoreCase));
    if (op == null || op.Password != pass) return NoAuth("이메일 또는 비밀번호가 올바르지 않습니다.");
    var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    lock (L) tokens[token] = (op, DateTime.UtcNow.AddMinutes(db.TokenTtlMinutes));
    return Ok(new { access_token = token, token_type = "bearer" });
});

app.MapGet("/api/operator/me", (HttpRequest r) =>
    Op(r) is { } op ? Ok(new { id = op.Id, email = op.Email, name = op.Name }) : OpFail(r));

app.MapGet("/api/operator/lots", (HttpRequest r) =>
    Op(r) is { } op ? Ok(db.Lots.Where(l => l.OwnerId == op.Id).Select(l => new { id = l.Id, name = l.Name })) : OpFail(r));

app.MapGet("/api/operator/lots/{id:long}/cameras", (long id, HttpRequest r) =>
{
    if (Op(r) is not { } op) return OpFail(r);
    var lot = db.Lots.FirstOrDefault(l => l.Id == id);
    if (lot == null) return Err(404, "주차장을 찾을 수 없습니다.");
    if (lot.OwnerId != op.Id) return Err(403, "이 주차장에 대한 권한이 없습니다.");
    lock (L) return Ok(db.Cameras.Where(c => c.LotId == id).Select(CameraDto).ToList());
});

app.MapPost("/api/operator/cameras/status", async (HttpRequest r) =>
{
    if (Op(r) is not { } op) return OpFail(r);
    if (await Body<StatusReq>(r) is not { CameraIds: not null } b) return Unprocessable("camera_ids 목록이 필요합니다.");
    lock (L)   // only the operator's own cameras are answered; other ids are left out
        return Ok(db.Cameras.Where(c => b.CameraIds.Contains(c.Id) && Owns(op, c)).Select(c => new
        {
            id = c.Id, last_frame_minutes = Minutes(c), ingest_enabled = c.IngestEnabled, assigned_ips = c.AssignedIps,
        }).ToList());
});

// This PC (ip) becomes the capture PC of the listed cameras (replacing other IPs there, as the client mirrors it)
// and is removed from the operator's other cameras. Ids the operator does not own are ignored.
app.MapPut("/api/operator/capture-assignment", async (HttpRequest r) =>
{
    if (Op(r) is not { } op) return OpFail(r);
    if (await Body<AssignReq>(r) is not { CameraIds: not null } b || string.IsNullOrWhiteSpace(b.Ip)) return Unprocessable("ip 와 camera_ids 가 필요합니다.");
    var ip = b.Ip.Trim();
    lock (L)
    {
        foreach (var c in db.Cameras.Where(c => Owns(op, c)))
        {
            if (b.CameraIds.Contains(c.Id)) c.AssignedIps = new() { ip };
            else c.AssignedIps.Remove(ip);
        }
        return Ok(new { ip, camera_ids = db.Cameras.Where(c => Owns(op, c) && c.AssignedIps.Contains(ip)).Select(c => c.Id).ToList() });
    }
});

app.MapPost("/api/operator/kiosk-token", async (HttpRequest r) =>
{
    if (Op(r) is not { } op) return OpFail(r);
    if (await Body<KioskReq>(r) is not { } b) return Unprocessable("lot_id 와 free_minutes 가 필요합니다.");
    var lot = db.Lots.FirstOrDefault(l => l.Id == b.LotId);
    if (lot == null) return Err(404, "주차장을 찾을 수 없습니다.");
    if (lot.OwnerId != op.Id) return Err(403, "이 주차장에 대한 권한이 없습니다.");
    var free = b.FreeMinutes ?? lot.FreeMinutes;   // not sent → the lot's own free minutes
    if (free is < 0 or > 1440) return Unprocessable("무료시간은 0~1440분이어야 합니다.");
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    lock (L) kioskTokens[token] = (lot.Id, free, b.Merchant);
    return Ok(new { token, lot_id = lot.Id, lot_name = lot.Name, free_minutes = free, merchant = b.Merchant });
});

// ---------------------------------------------------------------- camera (X-API-Key)
app.MapGet("/api/user/mqtt-credentials", (HttpRequest r) =>
{
    if (Cam(r) is not { } c) return BadKey();
    var m = db.Mqtt;
    if (string.IsNullOrEmpty(m.Password)) return Err(404, "실시간 연결 자격증명이 발급되지 않았습니다.");
    return Ok(new { host = m.Host, port = m.Port, tls = m.Tls, user = m.User, password = m.Password, e2e_key = c.E2eKey });
});

app.MapGet("/api/ingest/config", (HttpRequest r) =>
{
    if (Cam(r) is not { } c) return BadKey();
    lock (L) return Ok(new
    {
        camera_id = c.Id, name = c.Name, role = c.Role, detect_mode = c.DetectMode,
        occupy_threshold = c.OccupyThreshold ?? 0.3, min_confidence = c.MinConfidence ?? 0.25,
        paid_lot = LotOf(c).Paid, plate_occupancy_fill = c.PlateOccupancyFill,
        capture_interval_sec = c.CaptureIntervalSec, rtsp_url = c.RtspUrl, rtsp_enabled = c.RtspEnabled, capture_color = c.CaptureColor,
        frame_upload_interval_sec = c.FrameUploadIntervalSec, status_report_enabled = c.StatusReportEnabled,
        gate_line = c.GateLine, detect_params = c.DetectParams,
        power_source = c.PowerSource, night_start_hour = c.NightStartHour, night_end_hour = c.NightEndHour,
        night_interval_sec = c.NightIntervalSec, pause_start_hour = c.PauseStartHour, pause_end_hour = c.PauseEndHour,
        mask_polygons = c.MaskPolygons,
    });
});

app.MapGet("/api/ingest/spaces", (HttpRequest r) =>
{
    if (Cam(r) is not { } c) return BadKey();
    lock (L) return Ok(c.Spaces.ToList());
});

// The list replaces the camera's spaces; kept ids keep their server-side fields, new ones get fresh ids.
app.MapPut("/api/ingest/spaces", async (HttpRequest r) =>
{
    if (Cam(r) is not { } c) return BadKey();
    if (await Body<List<Space>>(r) is not { } list) return Unprocessable("주차면 목록(JSON 배열)이 필요합니다.");
    if (list.FirstOrDefault(s => !Polygon(s.Points)) is { } bad) return Unprocessable($"주차면 '{bad.Label}' 의 점이 3개 미만이거나 [x, y] 가 아닙니다.");
    if (list.Any(s => s.Capacity < 1)) return Unprocessable("capacity 는 1 이상이어야 합니다.");
    lock (L)
    {
        var saved = list.Select(s =>
        {
            var old = c.Spaces.FirstOrDefault(o => s.Id != null && o.Id == s.Id);
            return new Space
            {
                Id = old?.Id ?? nextSpaceId++, Label = s.Label, SpaceType = string.IsNullOrWhiteSpace(s.SpaceType) ? "normal" : s.SpaceType,
                Capacity = s.Capacity, Points = s.Points, PaidEnabled = old?.PaidEnabled ?? false, ForceOccupied = old?.ForceOccupied ?? false,
                MinConfidence = old?.MinConfidence, OccupyThreshold = old?.OccupyThreshold,
            };
        }).ToList();
        c.Spaces = saved;
        return Ok(saved);
    }
});

app.MapGet("/api/ingest/masks", (HttpRequest r) =>
    Cam(r) is { } c ? Ok(new { mask_polygons = c.MaskPolygons }) : BadKey());

app.MapPut("/api/ingest/masks", async (HttpRequest r) =>
{
    if (Cam(r) is not { } c) return BadKey();
    if (await Body<MasksReq>(r) is not { MaskPolygons: { } masks }) return Unprocessable("mask_polygons 가 필요합니다.");
    if (!masks.All(Polygon)) return Unprocessable("음영 폴리곤은 [x, y] 점 3개 이상이어야 합니다.");
    lock (L) c.MaskPolygons = masks;
    return Ok(new { mask_polygons = masks });
});

app.MapGet("/api/ingest/detect-options", (HttpRequest r) =>
    Cam(r) is { } c ? Ok(new { min_confidence = c.MinConfidence, occupy_threshold = c.OccupyThreshold }) : BadKey());

// The client sends min_conf / occupancy_threshold; they are stored as min_confidence / occupy_threshold (null = default).
app.MapPut("/api/ingest/detect-options", async (HttpRequest r) =>
{
    if (Cam(r) is not { } c) return BadKey();
    if (await Body<DetectReq>(r) is not { } b) return Unprocessable("min_conf / occupancy_threshold 가 필요합니다.");
    if (b.MinConf is < 0 or > 1 || b.OccupancyThreshold is < 0 or > 1) return Unprocessable("임계치는 0~1 사이여야 합니다.");
    lock (L) { c.MinConfidence = b.MinConf; c.OccupyThreshold = b.OccupancyThreshold; }
    return Ok(new { min_confidence = c.MinConfidence, occupy_threshold = c.OccupyThreshold });
});

app.MapPut("/api/ingest/capture-settings", async (HttpRequest r) =>
{
    if (Cam(r) is not { } c) return BadKey();
    if (await Body<CaptureReq>(r) is not { } b) return Unprocessable("촬영 설정(JSON)이 필요합니다.");
    if (b.CaptureIntervalSec is < 1 or > 86400) return Unprocessable("capture_interval_sec 는 1~86400 이어야 합니다.");
    lock (L)
    {
        c.RtspUrl = string.IsNullOrWhiteSpace(b.RtspUrl) ? null : b.RtspUrl.Trim();
        c.RtspEnabled = b.CaptureEnabled; c.CaptureIntervalSec = b.CaptureIntervalSec; c.CaptureColor = b.ColorMode;
    }
    return Ok(new { rtsp_url = c.RtspUrl, rtsp_enabled = c.RtspEnabled, capture_interval_sec = c.CaptureIntervalSec, capture_color = c.CaptureColor });
});

app.MapGet("/api/ingest/status", (HttpRequest r) =>
{
    if (Cam(r) is not { } c) return BadKey();
    lock (L) return Ok(new { control = Control(c), ingest_enabled = c.IngestEnabled, poll_seconds = c.PollSeconds });
});

app.MapGet("/api/ingest/latest-frame", (HttpRequest r) =>
{
    if (Cam(r) is not { } c) return BadKey();
    lock (L) return c.LastFrame is { } f ? Results.Bytes(f, c.LastFrameType) : Err(404, "수신된 사진이 없습니다.");
});

// One holder per camera until its lease ends; the holder renews; others get granted=false with the holder's name.
app.MapPost("/api/ingest/lease", async (HttpRequest r) =>
{
    if (Cam(r) is not { } c) return BadKey();
    if (await Body<LeaseReq>(r) is not { } b || string.IsNullOrWhiteSpace(b.Holder)) return Unprocessable("holder 와 ttl_sec 가 필요합니다.");
    var ttl = Math.Clamp(b.TtlSec, 10, 3600);
    var now = DateTime.UtcNow;
    lock (L)
    {
        if (c.LeaseHolder != null && c.LeaseHolder != b.Holder && c.LeaseUntil > now)
            return Ok(new { granted = false, holder = c.LeaseHolder, expires_in_sec = (int)Math.Ceiling((c.LeaseUntil - now).TotalSeconds) });
        c.LeaseHolder = b.Holder; c.LeaseUntil = now.AddSeconds(ttl);
        return Ok(new { granted = true, holder = c.LeaseHolder, expires_in_sec = ttl });
    }
});

app.MapPost("/api/ingest/frames", async (HttpRequest r) =>
{
    if (Cam(r) is not { } c) return BadKey();
    if (await Form(r) is not { } f) return Unprocessable("multipart form 이 필요합니다.");
    if (await FileBytes(f, "file") is not { } jpeg) return Unprocessable("file(사진)이 필요합니다.");
    if (When(f) is not { } at) return Unprocessable("captured_at 이 필요합니다.");
    JsonNode? results = null;
    if (f["results"].ToString() is { Length: > 0 } rj) { try { results = JsonNode.Parse(rj); } catch { return Unprocessable("results 가 JSON 이 아닙니다."); } }
    lock (L)
    {
        c.LastFrame = jpeg; c.LastFrameType = f.Files["file"]!.ContentType is { Length: > 0 } ct ? ct : "image/jpeg";
        c.LastSeen = DateTime.UtcNow; c.FrameCount++;
        Cap(c.Reports, new Report(at, results, Num(f, "departure_rate"), jpeg.Length));
        return Ok(new { ok = true, frame_id = c.FrameCount, control = Control(c) });
    }
});

app.MapPost("/api/ingest/status-report", async (HttpRequest r) =>
{
    if (Cam(r) is not { } c) return BadKey();
    if (await Form(r) is not { } f) return Unprocessable("multipart form 이 필요합니다.");
    if (When(f) is not { } at) return Unprocessable("captured_at 이 필요합니다.");
    JsonNode? results;
    try { results = JsonNode.Parse(f["results"].ToString()); } catch { return Unprocessable("results(JSON)가 필요합니다."); }
    lock (L)
    {
        c.LastSeen = DateTime.UtcNow;
        Cap(c.Reports, new Report(at, results, Num(f, "departure_rate"), 0));
        return Ok(new { ok = true, control = Control(c) });
    }
});

// "in" opens a session (an older open one of the same plate in this lot is closed) and denies entry when the plate
// has unpaid sessions; "out" closes the plate's open session in this lot.
app.MapPost("/api/ingest/gate", async (HttpRequest r) =>
{
    if (Cam(r) is not { } c) return BadKey();
    if (await Form(r) is not { } f) return Unprocessable("multipart form 이 필요합니다.");
    var plate = Norm(f["plate"].ToString());
    var dir = f["direction"].ToString();
    if (plate.Length == 0 || dir is not ("in" or "out")) return Unprocessable("plate 와 direction(in/out)이 필요합니다.");
    if (When(f) is not { } at) return Unprocessable("captured_at 이 필요합니다.");
    if (c.Role is not ("gate" or "entry" or "exit")) return Err(400, "입출차 카메라가 아닙니다.");
    lock (L)
    {
        var open = sessions.Where(s => s.LotId == c.LotId && s.Plate == plate && s.ExitedAt == null).OrderBy(s => s.EnteredAt).ToList();
        if (dir == "out")
        {
            if (open.LastOrDefault() is not { } s) return Ok(new { session_id = 0L, action = "no_session", deny = false, unpaid_count = 0, unpaid_total = 0L });
            s.ExitedAt = at;
            return Ok(new { session_id = s.Id, action = "exited", deny = false, unpaid_count = 0, unpaid_total = 0L,
                            minutes = (int)(at - s.EnteredAt).TotalMinutes });
        }
        foreach (var s in open) s.ExitedAt = at;
        var unpaid = sessions.Where(s => s.Plate == plate && !s.Paid).ToList();
        var n = new Session { Id = nextSessionId++, LotId = c.LotId, Plate = plate, EnteredAt = at };
        sessions.Add(n);
        return Ok(new { session_id = n.Id, action = "entered", deny = unpaid.Count > 0, unpaid_count = unpaid.Count, unpaid_total = unpaid.Sum(s => s.Amount) });
    }
});

app.MapPost("/api/ingest/gate-photo", async (HttpRequest r) =>
{
    if (Cam(r) is not { } c) return BadKey();
    if (await Form(r) is not { } f) return Unprocessable("multipart form 이 필요합니다.");
    var which = f["which"].ToString();
    if (!long.TryParse(f["session_id"].ToString(), out var sid) || which is not ("entry" or "exit")) return Unprocessable("session_id 와 which(entry/exit)가 필요합니다.");
    if (await FileBytes(f, "image") is not { } jpeg) return Unprocessable("image(사진)가 필요합니다.");
    lock (L)
    {
        if (sessions.FirstOrDefault(s => s.Id == sid && s.LotId == c.LotId) is not { } s) return Err(404, "입출차 세션을 찾을 수 없습니다.");
        s.Photos[which] = jpeg;
        return Ok(new { ok = true, session_id = sid, which });
    }
});

app.MapPost("/api/ingest/vehicle-sightings", async (HttpRequest r) =>
{
    if (Cam(r) is not { } c) return BadKey();
    if (await Form(r) is not { } f) return Unprocessable("multipart form 이 필요합니다.");
    if (When(f) is not { } at) return Unprocessable("captured_at 이 필요합니다.");
    JsonArray? list;
    try { list = JsonNode.Parse(f["sightings"].ToString()) as JsonArray; } catch { list = null; }
    if (list == null) return Unprocessable("sightings(JSON 배열)가 필요합니다.");
    lock (L) Cap(c.Sightings, new Sighting(at, f["host"].ToString(), list));
    return Ok(new { ok = true, count = list.Count });
});

app.MapPost("/api/ingest/vehicle-photo", async (HttpRequest r) =>
{
    if (Cam(r) is not { } c) return BadKey();
    if (await Form(r) is not { } f) return Unprocessable("multipart form 이 필요합니다.");
    var reqId = f["req_id"].ToString();
    if (reqId.Length == 0) return Unprocessable("req_id 가 필요합니다.");
    if (await FileBytes(f, "image") is not { } jpeg) return Unprocessable("image(사진)가 필요합니다.");
    lock (L) c.VehiclePhotos[reqId] = jpeg;
    return Ok(new { ok = true, req_id = reqId });
});

app.MapPost("/api/ingest/metrics", async (HttpRequest r) =>
{
    if (Cam(r) is not { } c) return BadKey();
    if (await Form(r) is not { } f) return Unprocessable("multipart form 이 필요합니다.");
    if (Num(f, "cpu_pct") is not { } cpu || Num(f, "mem_pct") is not { } mem) return Unprocessable("cpu_pct 와 mem_pct 가 필요합니다.");
    lock (L) c.Metrics = f.Keys.ToDictionary(k => k, k => f[k].ToString());
    return Ok(new { ok = true });
});

// ---------------------------------------------------------------- update (no auth; from the update folder)
Package? Pkg()
{
    if (updDir == null || !Directory.Exists(updDir)) return null;
    var vf = Path.Combine(updDir, "VERSION");
    var version = (File.Exists(vf) ? File.ReadAllText(vf).Trim() : null) is { Length: > 0 } v ? v : cfg["update-version"] ?? db.Update.Version;
    var files = Directory.GetFiles(updDir, "*", SearchOption.AllDirectories)
        .Select(p => (rel: Path.GetRelativePath(updDir, p).Replace('\\', '/'), full: p))
        .Where(x => x.rel != "VERSION").OrderBy(x => x.rel, StringComparer.Ordinal).ToList();
    if (string.IsNullOrWhiteSpace(version) || files.Count == 0) return null;
    var sig = version + "|" + string.Join("|", files.Select(x => { var i = new FileInfo(x.full); return $"{x.rel}:{i.Length}:{i.LastWriteTimeUtc.Ticks}"; }));
    lock (L)
    {
        if (pkg?.Sig == sig) return pkg;
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var x in files) zip.CreateEntryFromFile(x.full, x.rel);
        var bytes = ms.ToArray();
        var manifest = files.Select(x =>
        {
            var data = File.ReadAllBytes(x.full);
            return new ManifestFile(x.rel, Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant(), data.Length);
        }).ToList();
        return pkg = new Package(sig, version, bytes, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), manifest);
    }
}

// No update folder or no version → {"version": null}, which the client reads as "no update published".
app.MapGet("/api/ingest/app-version", () => Pkg() is { } p
    ? Ok(new { version = p.Version, size = p.Zip.LongLength, notes = db.Update.Notes, mandatory = db.Update.Mandatory, sha256 = p.Sha256 })
    : Ok(new { version = (string?)null, size = 0, notes = (string?)null, mandatory = false, sha256 = (string?)null }));

app.MapGet("/api/ingest/app-download", () => Pkg() is { } p
    ? Results.File(p.Zip, "application/zip", $"ParkingCapture_{p.Version}.zip")
    : Err(404, "배포된 업데이트가 없습니다."));

app.MapGet("/api/ingest/app-manifest", (string? version) =>
    Pkg() is not { } p ? Err(404, "배포된 업데이트가 없습니다.")
    : version != null && version != p.Version ? Err(404, $"버전 {version} 의 매니페스트가 없습니다(배포 버전 {p.Version}).")
    : Ok(new { version = p.Version, files = p.Files.Select(x => new { path = x.Path, sha256 = x.Sha256, size = x.Size }) }));

app.MapGet("/api/ingest/app-file", (string? version, string? path) =>
{
    if (Pkg() is not { } p) return Err(404, "배포된 업데이트가 없습니다.");
    if (version != null && version != p.Version) return Err(404, $"버전 {version} 은(는) 배포되어 있지 않습니다.");
    if (p.Files.FirstOrDefault(x => x.Path == path) is not { } m) return Err(404, "매니페스트에 없는 파일입니다.");
    return Results.File(File.ReadAllBytes(Path.Combine(updDir!, m.Path)), "application/octet-stream", Path.GetFileName(m.Path));
});

app.MapFallback(() => Err(404, "Not Found"));
app.Run();

static string Norm(string plate) => string.Concat(plate.Where(ch => !char.IsWhiteSpace(ch)));

// ---------------------------------------------------------------- data (seed.json, snake_case)
#pragma warning disable CS0649   // fields are filled from seed.json by System.Text.Json
class Db
{
    public int TokenTtlMinutes = 720;
    public MqttSeed Mqtt = new();
    public UpdateSeed Update = new();
    public List<Operator> Operators = new();
    public List<Lot> Lots = new();
    public List<Camera> Cameras = new();
    public List<PlateSeed> Plates = new();

    public void Check()
    {
        void Unique<T>(IEnumerable<T> keys, string what)
        {
            if (keys.GroupBy(k => k).FirstOrDefault(g => g.Count() > 1) is { } d) throw new Exception($"seed: duplicate {what} {d.Key}");
        }
        Unique(Operators.Select(o => o.Id), "operator id"); Unique(Lots.Select(l => l.Id), "lot id");
        Unique(Cameras.Select(c => c.Id), "camera id"); Unique(Cameras.Select(c => c.ApiKey), "api_key");
        Unique(Cameras.SelectMany(c => c.Spaces).Where(s => s.Id != null).Select(s => s.Id), "space id");
        if (Lots.FirstOrDefault(l => Operators.All(o => o.Id != l.OwnerId)) is { } bl) throw new Exception($"seed: lot {bl.Id} has an unknown owner_id");
        if (Cameras.FirstOrDefault(c => Lots.All(l => l.Id != c.LotId) || c.ApiKey == "") is { } bc) throw new Exception($"seed: camera {bc.Id} has an unknown lot_id or no api_key");
    }
}
class MqttSeed { public string Host = "127.0.0.1"; public int Port = 1883; public bool Tls; public string User = ""; public string Password = ""; }
class UpdateSeed { public string? Dir; public string? Version; public string? Notes; public bool Mandatory; }
class Operator { public long Id; public string Email = ""; public string Password = ""; public string Name = ""; }
class Lot { public long Id; public string Name = ""; public long OwnerId; public int FreeMinutes; public bool Paid; }
class Space
{
    public long? Id; public string? Label; public string SpaceType = "normal"; public int Capacity = 1;
    public bool PaidEnabled; public bool ForceOccupied; public double? MinConfidence; public double? OccupyThreshold;
    public List<List<double>> Points = new();
}
class Camera
{
    public long Id; public long LotId; public string Name = ""; public string ZoneName = ""; public string ApiKey = "";
    public string Role = "space"; public string Control = "run"; public bool IngestEnabled = true; public int PollSeconds = 300;
    public string DetectMode = "server"; public double? MinConfidence; public double? OccupyThreshold; public bool PlateOccupancyFill;
    public string? RtspUrl; public bool RtspEnabled; public bool CaptureColor; public int CaptureIntervalSec = 30;
    public int FrameUploadIntervalSec; public bool StatusReportEnabled;
    public JsonNode? GateLine; public JsonNode? DetectParams;
    public string PowerSource = "wired"; public int NightStartHour = 22, NightEndHour = 6, NightIntervalSec = 600, PauseStartHour = 1, PauseEndHour = 5;
    public List<string> AssignedIps = new(); public string? E2eKey;
    public List<Space> Spaces = new(); public List<List<List<double>>> MaskPolygons = new();
    // runtime state (not read from the seed in practice)
    public DateTime? LastSeen; public byte[]? LastFrame; public string LastFrameType = "image/jpeg"; public long FrameCount;
    public string? LeaseHolder; public DateTime LeaseUntil;
    public List<Report> Reports = new(); public List<Sighting> Sightings = new();
    public Dictionary<string, byte[]> VehiclePhotos = new(); public Dictionary<string, string>? Metrics;
}
class PlateSeed { public string Plate = ""; public List<UnpaidSeed> Unpaid = new(); }
class UnpaidSeed { public long LotId; public long Amount; public DateTimeOffset? EnteredAt; public DateTimeOffset? ExitedAt; }
class Session
{
    public long Id; public long LotId; public string Plate = ""; public DateTimeOffset EnteredAt; public DateTimeOffset? ExitedAt;
    public long Amount; public bool Paid = true; public Dictionary<string, byte[]> Photos = new();
}
record Report(DateTimeOffset CapturedAt, JsonNode? Results, double? DepartureRate, int FrameBytes);
record Sighting(DateTimeOffset CapturedAt, string Host, JsonArray Items);
record ManifestFile(string Path, string Sha256, long Size);
record Package(string Sig, string Version, byte[] Zip, string Sha256, List<ManifestFile> Files);

// request bodies (JSON, snake_case)
record StatusReq(List<long>? CameraIds);
record AssignReq(string? Ip, List<long>? CameraIds);
record KioskReq(long LotId, int? FreeMinutes, string? Merchant);
record DetectReq(double? MinConf, double? OccupancyThreshold);
record CaptureReq(string? RtspUrl, bool CaptureEnabled, int CaptureIntervalSec, bool ColorMode);
record LeaseReq(string? Holder, int TtlSec);
record MasksReq(List<List<List<double>>>? MaskPolygons);
