/*
 * Wraps the parking server's HTTP API for the capture PC: operator sign-in, lot and camera
 * lookups, kiosk tokens, ingest settings, frame and status uploads, gate and plate events, and
 * metrics. Operator and user calls authenticate with a Bearer JWT obtained from LoginUserAsync,
 * while ingest calls carry an X-API-Key header built by Req together with the app version. Each
 * call builds one request, sends it on the shared HttpClient, disposes the response, and either
 * deserializes the JSON body or turns a failed status into an exception whose text comes from
 * HttpErr. A few read calls return null or an empty list on failure instead of throwing, so
 * callers must check for that.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ParkingCapture;

/// <summary>서버 API 클라이언트</summary>
public class ServerClient
{
    /// <summary>
    /// One client serves every call made through this instance; its 30-second timeout applies to
    /// each request, and an expired request surfaces from HttpClient as a cancellation exception
    /// rather than an HTTP status.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Base URL with trailing slashes removed, so every path constant can start with '/'.
    /// </summary>
    private readonly string _base;

    public ServerClient(string baseUrl)
    {
        _base = baseUrl.TrimEnd('/');
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// Builds ingest-style requests only: the API key and the running app version go in headers on
    /// every call that uses it, while the Bearer-token methods construct their requests directly
    /// without these headers.
    /// </summary>
    private HttpRequestMessage Req(HttpMethod m, string path, string apiKey)
    {
        var req = new HttpRequestMessage(m, _base + path);
        req.Headers.Add("X-API-Key", apiKey);
        req.Headers.Add("X-App-Version", UpdateChecker.CurrentVersion);
        return req;
    }

    // ---- 사용자 로그인 ----
    // OAuth2 (grant_type 없이 username/password)로 JWT 를 받는다.
    public async Task<string> LoginUserAsync(string email, string password)
    {
        // OAuth2PasswordRequestForm은 x-www-form-urlencoded 로 username/password 를 받는다.
        var form = new FormUrlEncodedContent(new[]
        {
            new KeyValuePair<string, string>("username", email),
            new KeyValuePair<string, string>("password", password),
        });
        // A network failure or timeout here throws before the try block, so the response is only
        // disposed once one exists.
        var resp = await _http.PostAsync(_base + "/api/operator/login", form);
        try
        {
            // The body is read before the status check because both the error detail and the token
            // come from it.
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                // Message precedence: a server-supplied detail wins; otherwise a 401 gets the
                // wrong-credentials text and every other status gets a generic message carrying
                // the numeric code, e.g. 500 with an HTML body gives the generic text with 500.
                var detail = TryDetail(body);
                throw new Exception(!string.IsNullOrWhiteSpace(detail)
                    ? detail
                    : (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized
                        ? "이메일 또는 비밀번호가 올바르지 않습니다."
                        : $"로그인 실패 (오류 {(int)resp.StatusCode})"));
            }
            // A body that is not valid JSON makes Deserialize throw a JsonException, which
            // propagates to the caller unchanged.
            var o = JsonSerializer.Deserialize<LoginResult>(body, Json.Opts);
            var jwt = o?.AccessToken;
            // A successful status whose JSON lacks the access token is still treated as a failed
            // login.
            if (jwt == null) throw new Exception("토큰 응답 없음");
            return jwt;
        }
        finally { resp.Dispose(); }
    }

    // 저장된 JWT가 아직 유효한지 — 토큰으로 본인 계정(/me) 정보를 조회해 확인.
    // 실패 응답이나 네트워크 오류는 false.
    public async Task<bool> ValidateUserAsync(string token)
    {
        // A blank token is rejected without any network call.
        if (string.IsNullOrWhiteSpace(token)) return false;
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Get, _base + "/api/operator/me");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            // Any non-2xx answer, such as 401 for an expired token, yields false, and the catch
            // also turns timeouts and connection errors into false, so this never throws for a
            // network failure.
            using var resp = await _http.SendAsync(req);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // 로그인한 사용자의 EMQX 자격증명 + 차단기 토픽을 받아온다.
    // GET /api/user/mqtt-credentials (X-API-Key 로 인증)
    public async Task<MqttCredsDto> GetMqttCredentialsAsync(string apiKey)
    {
        // Uses the API key header directly instead of Req, so this request carries no app-version
        // header.
        var req = new HttpRequestMessage(HttpMethod.Get, _base + "/api/user/mqtt-credentials");
        req.Headers.Add("X-API-Key", apiKey);
        var resp = await _http.SendAsync(req);
        try
        {
            // Any failed status returns null without reading the body; callers must null-check the
            // result.
            if (!resp.IsSuccessStatusCode) return null!;
            var json = await resp.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<MqttCredsDto>(json, Json.Opts);
        }
        finally { resp.Dispose(); }
    }

    // 로그인한 사용자가 담당하는 주차장 목록.
    public async Task<List<MyLotDto>> GetMyLotsAsync(string token)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, _base + "/api/operator/lots");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var resp = await _http.SendAsync(req);
        try
        {
            // Throws before deserializing when the status is not successful; 401 and 403 come out
            // as AuthExpiredException so callers can send the user back to sign-in.
            await ThrowIfTokenErrorAsync(resp, "주차면 목록 불러오기");
            var list = JsonSerializer.Deserialize<List<MyLotDto>>(await resp.Content.ReadAsStringAsync(), Json.Opts);
            // A JSON null body becomes an empty list, so callers never receive null on success.
            return list ?? new List<MyLotDto>();
        }
        finally { resp.Dispose(); }
    }

    // 키오스크(출차 결제 단말) 연결 토큰 발급 — 서버 /api/operator/kiosk-token.
    // 로그인한 엔지니어가 자기 지점(lotId)에 대한 단말 토큰을 받는다.
    public async Task<KioskTokenDto> IssueKioskTokenAsync(string token, long lotId, int freeMinutes, string merchant)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, _base + "/api/operator/kiosk-token");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        // Serialized with default options, so property names go out exactly as written in
        // snake_case, and a blank merchant is sent as JSON null rather than an empty string.
        var body = JsonSerializer.Serialize(new
        {
            lot_id = lotId,
            free_minutes = freeMinutes,
            merchant = string.IsNullOrWhiteSpace(merchant) ? null : merchant,
        });
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        var resp = await _http.SendAsync(req);
        try
        {
            var json = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                var code = (int)resp.StatusCode;
                // Falls back to the bare status code in parentheses only when no detail string can
                // be extracted from the body.
                var why = TryDetail(json) ?? $"({code})";
                // 401 and 403 get the distinct exception type so a stale login can be told apart
                // from other failures.
                if (code is 401 or 403) throw new AuthExpiredException("키오스크 토큰 발급 실패: " + why);
                throw new Exception("키오스크 토큰 발급 실패: " + why);
            }
            // A literal JSON null body counts as a missing token and throws.
            return JsonSerializer.Deserialize<KioskTokenDto>(json, Json.Opts) ?? throw new Exception("토큰 응답 없음");
        }
        finally { resp.Dispose(); }
    }

    // 서버가 준 {"detail": "..."} 에서 detail 만 뽑는다. JSON 이 아니면 null.
    private static string? TryDetail(string body)
    {
        try
        {
            // Parse throws on non-JSON text, GetProperty throws when there is no "detail" key, and
            // GetString throws when detail is a number or object; the catch maps all of these to
            // null, while a JSON null detail also yields null.
            var el = JsonDocument.Parse(body).RootElement;
            return el.GetProperty("detail").GetString();
        }
        catch { return null; }
    }

    // 도달은 했는데 실패한 응답을 만든다(도달 불가 메시지와 구분). 서버가 내려 준 detail 을
    // 그대로 보여 준다 — HTTP 상태코드만으로는 원인이 특정되지 않아서다.
    //  · 401/403 → 토큰 만료·미로그인 → 다시 로그인해야 함
    //  · 500대   → 서버 내부 오류(일시적일 수 있음), 연결·로그인과 무관함
    //  · HTML 본문 → 서버가 JSON 을 주지 않음 → 잘못된 주소 또는 다른 서버
    // 401/403 인 응답은 AuthExpiredException 으로 던진다.
    private static async Task ThrowIfTokenErrorAsync(HttpResponseMessage resp, string action)
    {
        // On success the body is left unread so the caller can still deserialize it.
        if (resp.IsSuccessStatusCode) return;
        var body = await resp.Content.ReadAsStringAsync();
        var code = (int)resp.StatusCode;
        // 401 and 403 use the AuthExpiredException type, while every other failure is a plain
        // Exception; both carry the text built by HttpErr.
        if (code is 401 or 403) throw new AuthExpiredException(HttpErr(resp, action, body));
        throw new Exception(HttpErr(resp, action, body));
    }

    /// <summary>
    /// The order of checks decides which message wins: server errors and auth errors ignore the
    /// body entirely, HTML is caught before any JSON parsing, and only then is a detail or raw body
    /// shown.
    /// </summary>
    private static string HttpErr(HttpResponseMessage resp, string action, string body = "")
    {
        var code = (int)resp.StatusCode;
        // Any 5xx status, e.g. 502 from a proxy, gets the temporary-error message regardless of
        // what the body says.
        if (code >= 500) return $"{action} — 서버가 잠시 응답하지 않아 다시 시도합니다 (일시 오류 {code})";
        if (code == 401 || code == 403) return $"{action} — 로그인이 필요할 수 있습니다 ({code})";

        body = (body ?? "").Trim();
        // A body starting with '<' is treated as an HTML page rather than the API's JSON, and its
        // content is never shown.
        if (body.StartsWith("<"))   // HTML 본문 = 서버 API 주소가 아님
            return $"{action} 실패 (서버 응답 오류 {code})";

        var detail = TryDetail(body);
        // When the body is JSON with a detail string, only that detail is shown; otherwise the raw
        // trimmed text is used.
        if (!string.IsNullOrEmpty(detail)) body = detail;
        // Caps what is shown at 180 characters, e.g. a 300-character body shows its first 180
        // characters followed by an ellipsis; this cap also applies to a long detail.
        if (body.Length > 180) body = body.Substring(0, 180) + "…";

        // An empty body yields just the action and status code, e.g. 404 with no body gives the
        // action, "실패" and "(404)".
        return string.IsNullOrEmpty(body) ? $"{action} 실패 ({code})" : $"{action} 실패 ({code}): {body}";
    }

    // 사용자 로그인 후 자신이 등록한 카메라 목록 — 인수인계 화면의 카메라 선택용.
    public async Task<List<MyCameraDto>> GetMyCamerasAsync(string token)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, _base + "/api/user/cameras");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var resp = await _http.SendAsync(req);
        try
        {
            // Unlike the operator calls, this path throws a plain Exception for every failure,
            // including 401 and 403, so callers cannot catch it as AuthExpiredException.
            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync();
                throw new Exception(HttpErr(resp, "카메라 목록 불러오기", body));
            }
            var list = JsonSerializer.Deserialize<List<MyCameraDto>>(await resp.Content.ReadAsStringAsync(), Json.Opts);
            return list ?? new List<MyCameraDto>();
        }
        finally { resp.Dispose(); }
    }

    // 한 주차장에 붙은 카메라만 돌려받는다.
    public async Task<List<MyCameraDto>> GetLotCamerasAsync(string token, long lotId)
    {
        // lot 별 엔드포인트(/api/operator/lots/{id}/cameras) — 서버가 lot 소유권을 검사하고 담당 카메라만 돌려준다.
        var req = new HttpRequestMessage(HttpMethod.Get, $"{_base}/api/operator/lots/{lotId}/cameras");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var resp = await _http.SendAsync(req);
        try
        {
            await ThrowIfTokenErrorAsync(resp, "주차장 카메라 불러오기");
            // A JSON null body becomes an empty list, matching GetMyLotsAsync.
            return JsonSerializer.Deserialize<List<MyCameraDto>>(await resp.Content.ReadAsStringAsync(), Json.Opts)
                   ?? new List<MyCameraDto>();
        }
        finally { resp.Dispose(); }
    }

    // 카메라별 상태 조회.
    public async Task<List<CamStatusDto>> GetCamerasStatusAsync(string token, IEnumerable<long> cameraIds)
    {
        // Materializes the sequence once; an empty input is still sent as an empty camera_ids
        // array rather than skipped.
        var ids = cameraIds.ToArray();
        var bodyObj = new { camera_ids = ids };
        var req = new HttpRequestMessage(HttpMethod.Post, _base + "/api/operator/cameras/status");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        req.Content = new StringContent(JsonSerializer.Serialize(bodyObj), Encoding.UTF8, "application/json");
        var resp = await _http.SendAsync(req);
        try
        {
            await ThrowIfTokenErrorAsync(resp, "카메라 상태 조회");
            return JsonSerializer.Deserialize<List<CamStatusDto>>(await resp.Content.ReadAsStringAsync(), Json.Opts)
                   ?? new List<CamStatusDto>();
        }
        finally { resp.Dispose(); }
    }

    // 인수인계 → 이 PC 를 이름(ip)의 담당 캡처로 등록/교체 + 그 이름의 camera_ids 도 서버에 저장.
    public async Task SetCaptureAssignmentAsync(string token, string ip, IEnumerable<long> cameraIds)
    {
        var req = new HttpRequestMessage(HttpMethod.Put, _base + "/api/operator/capture-assignment");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        // The anonymous property ip serializes under the key "ip", next to the camera list.
        var bodyObj = new { ip, camera_ids = cameraIds.ToArray() };
        var body = JsonSerializer.Serialize(bodyObj);
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        var resp = await _http.SendAsync(req);
        try
        {
            // Only the status matters here; a successful response body is never read.
            await ThrowIfTokenErrorAsync(resp, "담당 카메라 등록");
        }
        finally { resp.Dispose(); }
    }

    public async Task<ConfigDto> GetConfigAsync(string apiKey)
    {
        using var req = Req(HttpMethod.Get, "/api/ingest/config", apiKey);
        // Both request and response are disposed when the method returns.
        using var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            throw new Exception(HttpErr(resp, "설정 불러오기", body));
        }
        var json = await resp.Content.ReadAsStringAsync();
        // A JSON null body deserializes to null here, with no fallback object.
        return JsonSerializer.Deserialize<ConfigDto>(json, Json.Opts);
    }

    public async Task<List<SpaceDto>> GetSpacesAsync(string apiKey)
    {
        using var req = Req(HttpMethod.Get, "/api/ingest/spaces", apiKey);
        using var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            throw new Exception(HttpErr(resp, "주차면 정보 불러오기", body));
        }
        var json = await resp.Content.ReadAsStringAsync();
        // A JSON null body becomes an empty list, but a failed status throws rather than returning
        // an empty list.
        return JsonSerializer.Deserialize<List<SpaceDto>>(json, Json.Opts) ?? new List<SpaceDto>();
    }

    public async Task<IngestStatusDto> GetIngestStatusAsync(string apiKey)
    {
        using var req = Req(HttpMethod.Get, "/api/ingest/status", apiKey);
        using var resp = await _http.SendAsync(req);
        // Any failed status returns null instead of throwing, so a status poll cannot raise an
        // HTTP error; callers must null-check.
        if (!resp.IsSuccessStatusCode) return null!;
        var json = await resp.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<IngestStatusDto>(json, Json.Opts);
    }

    public async Task<byte[]> GetLatestFrameAsync(string apiKey)
    {
        using var req = Req(HttpMethod.Get, "/api/ingest/latest-frame", apiKey);
        using var resp = await _http.SendAsync(req);
        // Returns null on failure; on success the raw response bytes are returned as-is, without
        // any check that they form an image.
        if (!resp.IsSuccessStatusCode) return null!;
        return await resp.Content.ReadAsByteArrayAsync();
    }

    public async Task SaveSpacesAsync(string apiKey, List<SpaceDto> spaces)
    {
        // Projects each space onto snake_case keys so the default serializer writes the field
        // names shown here; other members of SpaceDto are not sent.
        var payload = spaces.Select(s => new { id = s.Id, label = s.Label, points = s.Points, space_type = s.SpaceType, capacity = s.Capacity }).ToList();
        using var req = Req(HttpMethod.Put, "/api/ingest/spaces", apiKey);
        req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        using var resp = await _http.SendAsync(req);
        // The body is always read, even on success, although it is only used when building the
        // error.
        var body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode) { throw new Exception(HttpErr(resp, "주차면 저장", body)); }
    }

    public async Task<List<List<List<double>>>> GetMasksAsync(string apiKey)
    {
        using var req = Req(HttpMethod.Get, "/api/ingest/masks", apiKey);
        using var resp = await _http.SendAsync(req);
        // Failure yields an empty list rather than null, so an unreachable server looks the same
        // as a camera with no masks.
        if (!resp.IsSuccessStatusCode) return new List<List<List<double>>>();
        var json = await resp.Content.ReadAsStringAsync();
        var dto = JsonSerializer.Deserialize<MasksDto>(json, Json.Opts);
        // Both a JSON null body and a missing mask_polygons field also fall back to an empty list.
        return dto?.MaskPolygons ?? new List<List<List<double>>>();
    }

    // ---- 감지 설정 (번호판/빈자리 감지 임계치) ----
    public async Task<DetectOptionsDto> GetDetectOptionsAsync(string apiKey)
    {
        using var req = Req(HttpMethod.Get, "/api/ingest/detect-options", apiKey);
        using var resp = await _http.SendAsync(req);
        // Failure returns null, unlike GetMasksAsync, which returns an empty list.
        if (!resp.IsSuccessStatusCode) return null!;
        var json = await resp.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<DetectOptionsDto>(json, Json.Opts);
    }

    public async Task SaveDetectOptionsAsync(string apiKey, double? minConf, double? occThr)
    {
        using var req = Req(HttpMethod.Put, "/api/ingest/detect-options", apiKey);
        // A null threshold is written as JSON null, not omitted, because default options keep null
        // properties.
        var body = JsonSerializer.Serialize(new { min_conf = minConf, occupancy_threshold = occThr });
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync();
            throw new Exception(HttpErr(resp, "감지 설정 저장", err));
        }
    }

    /// <summary>
    /// Sends the same four fields as SaveCaptureSettingsAsync, but to the rtsp endpoint and with a
    /// different action label in errors.
    /// </summary>
    public async Task SaveRtspAsync(string apiKey, string url, bool enabled, int interval, bool color)
    {
        using var req = Req(HttpMethod.Put, "/api/ingest/rtsp", apiKey);
        var body = JsonSerializer.Serialize(new
        {
            rtsp_url = url,
            capture_enabled = enabled, capture_interval_sec = interval, color_mode = color,
        });
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode) { var b = await resp.Content.ReadAsStringAsync(); throw new Exception(HttpErr(resp, "RTSP 설정 저장", b)); }
    }

    public async Task SaveCaptureSettingsAsync(string apiKey, string url, bool enabled, int interval, bool color)
    {
        using var req = Req(HttpMethod.Put, "/api/ingest/capture-settings", apiKey);
        // Same body shape as SaveRtspAsync; only the endpoint and the error label differ.
        var body = JsonSerializer.Serialize(new { rtsp_url = url, capture_enabled = enabled, capture_interval_sec = interval, color_mode = color });
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode) { var b = await resp.Content.ReadAsStringAsync(); throw new Exception(HttpErr(resp, "카메라 설정 저장", b)); }
    }

    // ---- 단일 캡처 리더 리스(lease) ------------------------------------
    public async Task<LeaseDto> AcquireLeaseAsync(string apiKey, string holder, int ttlSec)
    {
        using var req = Req(HttpMethod.Post, "/api/ingest/lease", apiKey);
        // Sends the holder identity and a time-to-live in seconds.
        var body = JsonSerializer.Serialize(new { holder, ttl_sec = ttlSec });
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var resp = await _http.SendAsync(req);
        // Every non-success status returns null, so a refused lease and a server error look
        // identical to the caller.
        if (!resp.IsSuccessStatusCode) return null!;
        var json = await resp.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<LeaseDto>(json, Json.Opts);
    }

    public async Task SaveMasksAsync(string apiKey, List<List<List<double>>> masks)
    {
        using var req = Req(HttpMethod.Put, "/api/ingest/masks", apiKey);
        // The polygon list is wrapped in a mask_polygons object, the same key GetMasksAsync reads
        // back through MasksDto.
        var body = JsonSerializer.Serialize(new { mask_polygons = masks });
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var resp = await _http.SendAsync(req);
        var respBody = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode) { throw new Exception(HttpErr(resp, "음영 저장", respBody)); }
    }

    public async Task<string> UploadFrameAsync(string apiKey, byte[] jpeg, DateTime capturedAtUtc, string resultsJson, double? departureRate = null)
    {
        // Multipart form: the JPEG goes in field "file" named frame.jpg, and the capture time uses
        // the round-trip "o" format, which carries a Z suffix only when the DateTime's Kind is
        // Utc.
        using var content = new MultipartFormDataContent();
        var fileContent = new ByteArrayContent(jpeg);
        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpeg");
        content.Add(fileContent, "file", "frame.jpg");
        content.Add(new StringContent(capturedAtUtc.ToString("o")), "captured_at");
        // An empty or null results string leaves the field out entirely instead of sending an
        // empty value.
        if (!string.IsNullOrEmpty(resultsJson))
            content.Add(new StringContent(resultsJson), "results");
        // Formatted with the invariant culture and at most four decimals, e.g. 0.123456 becomes
        // "0.1235" and 0.5 becomes "0.5", so the separator is always a dot.
        if (departureRate is double d)
            content.Add(new StringContent(d.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)), "departure_rate");

        using var req = Req(HttpMethod.Post, "/api/ingest/frames", apiKey);
        req.Content = content;
        using var resp = await _http.SendAsync(req);
        var json = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode) { throw new Exception(HttpErr(resp, "사진 전송", json)); }
        // Returns the raw response JSON without parsing it, leaving interpretation to the caller.
        return json;
    }

    // 사진 없이 주차면 상태·출차율만 서버로 보내는 경량 상태 리포트.
    public async Task<string> PostStatusAsync(string apiKey, string resultsJson, double? departureRate, DateTime capturedAtUtc)
    {
        // Unlike UploadFrameAsync, results is added unconditionally, even when it is an empty
        // string.
        using var content = new MultipartFormDataContent
        {
            { new StringContent(resultsJson), "results" },
            { new StringContent(capturedAtUtc.ToString("o")), "captured_at" },
        };
        if (departureRate is double d)
            content.Add(new StringContent(d.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)), "departure_rate");

        using var req = Req(HttpMethod.Post, "/api/ingest/status-report", apiKey);
        req.Content = content;
        using var resp = await _http.SendAsync(req);
        var json = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode) { throw new Exception(HttpErr(resp, "상태 전송", json)); }
        return json;
    }

    public async Task<GatePostResult> PostGateAsync(string apiKey, string plate, string direction, DateTime capturedAtUtc)
    {
        using var content = new MultipartFormDataContent
        {
            { new StringContent(plate), "plate" },
            { new StringContent(direction), "direction" },
            { new StringContent(capturedAtUtc.ToString("o")), "captured_at" },
        };
        using var req = Req(HttpMethod.Post, "/api/ingest/gate", apiKey);
        req.Content = content;
        using var resp = await _http.SendAsync(req);
        var json = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode) throw new Exception(HttpErr(resp, "입출차 전송", json));
        // A JSON null body becomes a default GatePostResult, so success never returns null.
        return JsonSerializer.Deserialize<GatePostResult>(json, Json.Opts) ?? new GatePostResult();
    }

    public async Task UploadGatePhotoAsync(string apiKey, long sessionId, string which, byte[] jpeg)
    {
        // The session id is sent as plain decimal text, and which is forwarded unchanged.
        using var content = new MultipartFormDataContent
        {
            { new StringContent(sessionId.ToString()), "session_id" },
            { new StringContent(which), "which" },
        };
        var fc = new ByteArrayContent(jpeg);
        fc.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpeg");
        // The photo goes in field "image" named car.jpg, not the "file" field used for frame
        // uploads.
        content.Add(fc, "image", "car.jpg");
        using var req = Req(HttpMethod.Post, "/api/ingest/gate-photo", apiKey);
        req.Content = content;
        using var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            throw new Exception(HttpErr(resp, "사진 전송", body));
        }
    }

    // 번호판 관측 전송 (주차면·신뢰도·번호판 사진 포함 가능).
    public async Task PostPlateSightingAsync(string apiKey, string plate, long? parkingSpaceId, double conf,
                                             DateTime seenAtUtc, byte[]? crop)
    {
        using var content = new MultipartFormDataContent
        {
            { new StringContent(plate), "plate" },
            { new StringContent(conf.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)), "conf" },
            { new StringContent(seenAtUtc.ToString("o")), "captured_at" },
        };
        // Zero or negative space ids are treated as absent and the field is left out, the same as
        // a null id.
        if (parkingSpaceId.HasValue && parkingSpaceId.Value > 0)
            content.Add(new StringContent(parkingSpaceId.Value.ToString()), "parking_space_id");
        // Without a crop the sighting is sent as text fields only.
        if (crop != null)
        {
            var fc = new ByteArrayContent(crop);
            fc.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpeg");
            content.Add(fc, "image", "plate.jpg");
        }
        using var req = Req(HttpMethod.Post, "/api/ingest/plate-sighting", apiKey);
        req.Content = content;
        using var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            throw new Exception(HttpErr(resp, "번호판 관측 전송", body));
        }
    }

    // 다중 차량: 프레임의 모든 차량 관측(번호판 있으면 plate, 없으면 빈 문자열)을 한 번에 보낸다.
    public async Task PostVehicleSightingsAsync(string apiKey,
                                                IReadOnlyList<(string plate, double conf, bool confirmed)> sightings,
                                                string? host, DateTime capturedAtUtc)
    {
        // Dictionaries pin the JSON keys to plate, conf and confirmed; an empty input serializes
        // to "[]" and is still posted.
        var list = new List<Dictionary<string, object?>>();
        foreach (var (plate, conf, confirmed) in sightings)
            list.Add(new Dictionary<string, object?> { ["plate"] = plate, ["conf"] = conf, ["confirmed"] = confirmed });
        var sightingsJson = JsonSerializer.Serialize(list);

        using var content = new MultipartFormDataContent
        {
            { new StringContent(sightingsJson), "sightings" },
            { new StringContent(host ?? ""), "host" },
            { new StringContent(capturedAtUtc.ToString("o")), "captured_at" },
        };
        using var req = Req(HttpMethod.Post, "/api/ingest/vehicle-sightings", apiKey);
        req.Content = content;
        using var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            throw new Exception(HttpErr(resp, "다중 차량 관측 전송", body));
        }
    }

    // 서버가 요청한 차량의 재인식용 사진(vehicle crop)을 업로드한다.
    public async Task PostVehiclePhotoAsync(string apiKey, string reqId, byte[] cropJpeg)
    {
        // The request id is echoed back as req_id so the uploaded crop can be paired with the
        // server's request.
        using var content = new MultipartFormDataContent
        {
            { new StringContent(reqId), "req_id" },
        };
        var fc = new ByteArrayContent(cropJpeg);
        fc.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpeg");
        content.Add(fc, "image", "vehicle.jpg");
        using var req = Req(HttpMethod.Post, "/api/ingest/vehicle-photo", apiKey);
        req.Content = content;
        using var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            throw new Exception(HttpErr(resp, "차량 사진 업로드", body));
        }
    }

    public async Task PostMetricsAsync(string apiKey, double cpuPct, double memPct,
                                       string hostIp, int? inferMs, string? appVersion,
                                       double? gpuPct = null, double? gpuMem = null, double? gpuTemp = null,
                                       bool? captured = null)
    {
        // The invariant culture keeps decimal points as dots in every numeric field.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        using var content = new MultipartFormDataContent
        {
            { new StringContent(cpuPct.ToString("0.#", inv)), "cpu_pct" },
            { new StringContent(memPct.ToString("0.#", inv)), "mem_pct" },
            { new StringContent(hostIp ?? ""), "host_ip" },
            { new StringContent(appVersion ?? ""), "app_version" },
        };
        // Optional values are added only when present; captured is encoded as "1" or "0" rather
        // than true or false.
        if (inferMs.HasValue) content.Add(new StringContent(inferMs.Value.ToString()), "infer_ms");
        if (captured.HasValue) content.Add(new StringContent(captured.Value ? "1" : "0"), "captured");
        if (gpuPct.HasValue) content.Add(new StringContent(gpuPct.Value.ToString("0.#", inv)), "gpu_pct");
        if (gpuMem.HasValue) content.Add(new StringContent(gpuMem.Value.ToString("0.#", inv)), "gpu_mem");
        if (gpuTemp.HasValue) content.Add(new StringContent(gpuTemp.Value.ToString("0.#", inv)), "gpu_temp");

        using var req = Req(HttpMethod.Post, "/api/ingest/metrics", apiKey);
        req.Content = content;
        using var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            throw new Exception(HttpErr(resp, "메트릭 전송", body));
        }
    }
}
