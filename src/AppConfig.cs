/*
 * Holds the engine's saved settings (AppConfig with its per-camera CameraConfig list), the DTOs
 * that map the server's snake_case JSON, and a set of static helpers. Json.Opts is the shared
 * serializer setting for both. MqttCrypto wraps payloads in an E1:-prefixed AES-GCM envelope and
 * passes text without that prefix through unchanged, so plain and encrypted messages can travel
 * side by side. NetUtil finds a LAN IPv4 address, and PhotoStore files entry and exit JPEGs per
 * gate session. OrtSession builds ONNX sessions, trying CUDA before CPU, and PlateVoter merges
 * per-track OCR readings into one plate decision.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;

namespace ParkingCapture;

/// <summary>
/// Every property has an initializer, so a settings file with missing keys still loads with usable
/// values, and a fresh install starts with no cameras and a default gate output.
/// </summary>
public class AppConfig
{
    // ===== 로컬 공장값 = 설치기 주입값, 재배포로만 갱신 (웹 원격값 아님) =====
    public string ServerBaseUrl { get; set; } = "https://parking.example";
    public int FtpPort { get; set; } = 2121;
    // ==============================================================

    // ===== 로컬 구독자 값 =====
    public bool AutoLogin { get; set; }
    public string UserEmail { get; set; } = "";
    public string UserToken { get; set; } = "";
    public string UserPasswordEnc { get; set; } = "";
    // ==========================================

    public List<CameraConfig> Cameras { get; set; } = new();
    public GateOutputConfig GateOutput { get; set; } = new();
}

public class GateChannelCmd
{
    public bool Enabled { get; set; }
    public string On { get; set; } = "";
    public string Off { get; set; } = "";
}

/// <summary>
/// Only the properties without JsonIgnore are written to and read back from saved JSON; the rest
/// live only in memory for the current run.
/// </summary>
public class CameraConfig
{
    public long CameraId { get; set; }
    public string Name { get; set; } = "카메라";
    public string ApiKey { get; set; } = "";       // /config /frame 가드 인증
    public bool Enabled { get; set; } = true;      // 이 로컬 엔진의 영상 처리 여부
    public bool OperateHere { get; set; } = true;  // (보류) 입차/출차 운영 여부 — 기본 처리
    public string RtspUrl { get; set; } = "";
    public int IntervalSec { get; set; } = 30;
    public bool Color { get; set; }               // 컬러 영상 수신·보관(데스크톱 전용, 트래픽↑·용량↑)
    public bool RtspEnabled { get; set; }          // 서버 설정 RTSP 풀에서 프레임 수신 (로컬 불필요)
    public bool FtpEnabled { get; set; }           // FTP 업로드로 프레임 수신 (TS-X7C 외 폴백)
    // 엔진 FTP 서버 접속 크리덴셜 — ingest 매핑과 별개. FtpUser = CameraId 문자열.
    public string FtpPassword { get; set; } = "";  // 비어있으면 서버가 생성 후 자동 채움
    public string FtpHomeDir { get; set; } = "";   // FTP 홈 폴더(비우면 ConfigStore.Dir/ftp/FtpUser)
    /// <summary>
    /// Derived from CameraId and never stored. CameraId 42 gives "42", while 0 or any negative id
    /// gives an empty string.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string FtpUser => CameraId <= 0 ? "" : CameraId.ToString();
    // ===== 카메라 서버설정 ======================================
    [System.Text.Json.Serialization.JsonIgnore]
    public int? LastFrameMinutes { get; set; }

    /// <summary>
    /// This and the JsonIgnore properties after it are never loaded from the saved file. After each
    /// load they hold their defaults (ingest on, "wired", night 22 to 6 at 600 s, pause 1 to 5)
    /// until code assigns them.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IngestEnabled { get; set; } = true;    // 입출차 정산 사용 (C#: 치명 나지 않음)
    [System.Text.Json.Serialization.JsonIgnore]
    public string PowerSource { get; set; } = "wired";
    [System.Text.Json.Serialization.JsonIgnore]
    public int NightStartHour { get; set; } = 22;
    [System.Text.Json.Serialization.JsonIgnore]
    public int NightEndHour { get; set; } = 6;
    [System.Text.Json.Serialization.JsonIgnore]
    public int NightIntervalSec { get; set; } = 600;
    [System.Text.Json.Serialization.JsonIgnore]
    public int PauseStartHour { get; set; } = 1;
    [System.Text.Json.Serialization.JsonIgnore]
    public int PauseEndHour { get; set; } = 5;
    // ===============================================================================
}

/// <summary>/ingest/enabled 응답.</summary>
public class IngestStatusDto
{
    /// <summary>
    /// When the response omits a field, these initializers stand: control "run", ingest enabled and
    /// a 300-second poll.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("control")]
    public string Control { get; set; } = "run";
    [System.Text.Json.Serialization.JsonPropertyName("ingest_enabled")]
    public bool IngestEnabled { get; set; } = true;
    [System.Text.Json.Serialization.JsonPropertyName("poll_seconds")]
    public int PollSeconds { get; set; } = 300;

}


/// <summary>
/// Both values are nullable, so a field the server leaves out stays null instead of reading as 0.
/// </summary>
public class DetectOptionsDto
{
    [System.Text.Json.Serialization.JsonPropertyName("min_confidence")]
    public double? MinConfidence { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("occupy_threshold")]
    public double? OccupyThreshold { get; set; }
}

/// <summary>
/// Three nesting levels: a list of polygons, each a list of points, each point a list of numbers.
/// </summary>
public class MasksDto
{
    [System.Text.Json.Serialization.JsonPropertyName("mask_polygons")]
    public List<List<List<double>>> MaskPolygons { get; set; } = new();
}

/// <summary>
/// Inside stays null when the key is absent, while Line falls back to an empty list, so callers can
/// iterate it without a null check.
/// </summary>
public class GateLineDto
{
    [System.Text.Json.Serialization.JsonPropertyName("inside")] public List<double>? Inside { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("line")] public List<List<double>> Line { get; set; } = new();
}

/// <summary>서버 config.detect_params 그대로 수신 — 합의된 판독 튜닝값, 서버가 주입(기본 하드코딩 금지).</summary>
public class DetectParams
{
    /// <summary>
    /// Deserialization starts from these initializers and overwrites only the keys present in
    /// detect_params. If ConfigDto gets no detect_params at all, its DetectParams property is null
    /// and none of these values exist.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("yolo_model")] public string YoloModel { get; set; } = "yolov8m-seg.pt";
    [System.Text.Json.Serialization.JsonPropertyName("yolo_imgsz")] public int YoloImgsz { get; set; } = 1600;
    [System.Text.Json.Serialization.JsonPropertyName("preprocess_enabled")] public bool PreprocessEnabled { get; set; } = true;
    [System.Text.Json.Serialization.JsonPropertyName("preprocess_clahe_clip")] public double ClaheClip { get; set; } = 2.0;
    [System.Text.Json.Serialization.JsonPropertyName("preprocess_gamma")] public double Gamma { get; set; } = 0.6;
    [System.Text.Json.Serialization.JsonPropertyName("dedupe_iou")] public double DedupeIou { get; set; } = 0.8;
    [System.Text.Json.Serialization.JsonPropertyName("dedupe_iou_lo")] public double DedupeIouLo { get; set; } = 0.55;
    [System.Text.Json.Serialization.JsonPropertyName("dedupe_area")] public double DedupeArea { get; set; } = 0.85;
    [System.Text.Json.Serialization.JsonPropertyName("dedupe_contain")] public double DedupeContain { get; set; } = 0.6;
    [System.Text.Json.Serialization.JsonPropertyName("dedupe_nest_tol")] public double DedupeNestTol { get; set; } = 0.12;
    [System.Text.Json.Serialization.JsonPropertyName("dedupe_contain_minconf")] public double DedupeContainMinConf { get; set; } = 0.1;
}


/// <summary>/api/spaces 응답. 폴리곤은 프레임 픽셀 좌표.</summary>
public class SpaceDto
{
    /// <summary>
    /// Id and Label are nullable, so a space sent without them keeps null rather than 0 or an empty
    /// string.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("id")] public long? Id { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("label")] public string? Label { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("space_type")] public string SpaceType { get; set; } = "normal";
    [System.Text.Json.Serialization.JsonPropertyName("capacity")] public int Capacity { get; set; } = 1;
    [System.Text.Json.Serialization.JsonPropertyName("paid_enabled")] public bool PaidEnabled { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("force_occupied")] public bool ForceOccupied { get; set; }
    /// <summary>
    /// Nullable per space, while ConfigDto carries the camera-level values as non-null numbers with
    /// defaults.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("min_confidence")] public double? MinConfidence { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("occupy_threshold")] public double? OccupyThreshold { get; set; }
    /// <summary>
    /// An empty list is what a space sent without points ends up with.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("points")] public List<List<double>> Points { get; set; } = new();
}

/// <summary>vision 차량박스 — /vehicles jpeg footer 직렬화(총 52B: magic 12 + 20×2 + flags).</summary>
public class VehicleBox
{
    public int X;
    public int Y;   // 바닥 중심점
    public int W;
    public int H;
    public float Conf;
    public bool Counted;   // 체크무늬: 해당 카메라 다른 프레임 경로 카운트와 겹침 → 우리쪽 미카운트
}

public class LeaseDto
{
    [System.Text.Json.Serialization.JsonPropertyName("granted")] public bool Granted { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("holder")] public string? Holder { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("expires_in_sec")] public int ExpiresInSec { get; set; }
}

public class LoginResult
{
    [System.Text.Json.Serialization.JsonPropertyName("access_token")] public string AccessToken { get; set; } = "";
}
/// <summary>
/// Initializers cover absent keys: ingest_enabled reads as true, the capture interval as 30 and
/// assigned_ips as an empty list.
/// </summary>
public class MyCameraDto
{
    [System.Text.Json.Serialization.JsonPropertyName("id")] public long Id { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("name")] public string Name { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("api_key")] public string ApiKey { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("lot_id")] public long LotId { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("lot_name")] public string LotName { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("zone_name")] public string ZoneName { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("manager_username")] public string? ManagerUsername { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("last_frame_minutes")] public int? LastFrameMinutes { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("ingest_enabled")] public bool IngestEnabled { get; set; } = true;
    [System.Text.Json.Serialization.JsonPropertyName("rtsp_url")] public string? RtspUrl { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("rtsp_enabled")] public bool RtspEnabled { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("capture_color")] public bool CaptureColor { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("assigned_ips")] public List<string> AssignedIps { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("capture_interval_sec")] public int CaptureIntervalSec { get; set; } = 30;

}

/// <summary>
/// Carries only the id and the three status fields, under the same JSON names and defaults as
/// MyCameraDto.
/// </summary>
public class CamStatusDto
{
    [System.Text.Json.Serialization.JsonPropertyName("id")] public long Id { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("last_frame_minutes")] public int? LastFrameMinutes { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("ingest_enabled")] public bool IngestEnabled { get; set; } = true;
    [System.Text.Json.Serialization.JsonPropertyName("assigned_ips")] public List<string> AssignedIps { get; set; } = new();

}

/// <summary>/api/config 응답. C#에 없는 서버 필드는 무시.</summary>
public class ConfigDto
{
    /// <summary>
    /// Fields absent from the response keep these initializers, for example detect_mode "server",
    /// occupy_threshold 0.3, min_confidence 0.25 and a 30-second capture interval.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("camera_id")] public long CameraId { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("name")] public string Name { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("detect_mode")] public string DetectMode { get; set; } = "server";
    [System.Text.Json.Serialization.JsonPropertyName("occupy_threshold")] public double OccupyThreshold { get; set; } = 0.3;
    [System.Text.Json.Serialization.JsonPropertyName("min_confidence")] public double MinConfidence { get; set; } = 0.25;
    [System.Text.Json.Serialization.JsonPropertyName("paid_lot")] public bool PaidLot { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("plate_occupancy_fill")] public bool PlateOccupancyFill { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("capture_interval_sec")] public int CaptureIntervalSec { get; set; } = 30;
    [System.Text.Json.Serialization.JsonPropertyName("rtsp_url")] public string? RtspUrl { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("rtsp_enabled")] public bool RtspEnabled { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("capture_color")] public bool CaptureColor { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("frame_upload_interval_sec")] public int FrameUploadIntervalSec { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("status_report_enabled")] public bool StatusReportEnabled { get; set; }
    /// <summary>
    /// GateLine and DetectParams are null when their keys are missing, so readers must check them
    /// before use.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("gate_line")] public GateLineDto? GateLine { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("detect_params")] public DetectParams? DetectParams { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("power_source")] public string PowerSource { get; set; } = "wired";
    [System.Text.Json.Serialization.JsonPropertyName("night_start_hour")] public int NightStartHour { get; set; } = 22;
    [System.Text.Json.Serialization.JsonPropertyName("night_end_hour")] public int NightEndHour { get; set; } = 6;
    [System.Text.Json.Serialization.JsonPropertyName("night_interval_sec")] public int NightIntervalSec { get; set; } = 600;
    [System.Text.Json.Serialization.JsonPropertyName("pause_start_hour")] public int PauseStartHour { get; set; } = 1;
    [System.Text.Json.Serialization.JsonPropertyName("pause_end_hour")] public int PauseEndHour { get; set; } = 5;
    [System.Text.Json.Serialization.JsonPropertyName("mask_polygons")] public List<List<List<double>>> MaskPolygons { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("role")] public string Role { get; set; } = "space";   // space/gate
}

/// <summary>
/// One shared options instance: property names match case-insensitively on read, and output is
/// indented on write.
/// </summary>
public static class Json
{
    public static readonly JsonSerializerOptions Opts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };
}

/// <summary>MQTT 종단간 암호화(포맷: E1:base64(iv12+ct+tag16), AAD 없음).</summary>
public static class MqttCrypto
{
    /// <summary>
    /// Marks an encrypted payload. Decrypt uses it to tell ciphertext from plaintext, and Encrypt
    /// prepends it.
    /// </summary>
    const string Prefix = "E1:";

    /// <summary>
    /// Returns a key only when the trimmed text is valid Base64 of 16, 24 or 32 bytes, the
    /// AES-128/192/256 key sizes. Blank input, bad Base64 or any other length gives null, e.g. 20
    /// decoded bytes yields null.
    /// </summary>
    public static byte[]? ParseKey(string? base64Key)
    {
        if (string.IsNullOrWhiteSpace(base64Key)) return null;
        try
        {
            var raw = Convert.FromBase64String(base64Key.Trim());
            return raw.Length == 16 || raw.Length == 24 || raw.Length == 32 ? raw : null;
        }
        catch { return null; }
    }

    /// <summary>E1: 접두어면 복호화, 아니면 평문 그대로(단계적 전환).</summary>
    public static string Decrypt(byte[]? key, string payload)
    {
        // The prefix check is ordinal, so only an exact "E1:" at the start is treated as
        // ciphertext; anything else comes back unchanged even when a key is set.
        if (!payload.StartsWith(Prefix, StringComparison.Ordinal)) return payload;
        // Ciphertext with no key cannot be read, so this throws instead of handing back the
        // encrypted text.
        if (key == null) throw new InvalidOperationException("E2E 키 없음 — 암호문 복호화 불가");
        var blob = Convert.FromBase64String(payload[Prefix.Length..]);
        // The slices follow Encrypt's layout: the first 12 bytes are the nonce, the last 16 are
        // the tag, and the middle is ciphertext of the same length as the plaintext. A blob
        // shorter than 28 bytes makes these ranges invalid and throws.
        var iv = blob[..12];
        var tag = blob[^16..];
        var cipher = blob[12..^16];
        var plain = new byte[cipher.Length];
        // The 16-byte tag size here must match the tag length in the blob. If the tag fails to
        // verify, Decrypt throws instead of returning text.
        using var aes = new AesGcm(key, 16);
        aes.Decrypt(iv, cipher, tag, plain);
        return Encoding.UTF8.GetString(plain);
    }

    public static string Encrypt(byte[]? key, string plaintext)
    {
        // With no key the text goes out unprefixed, and Decrypt on the other side passes it
        // through as is.
        if (key == null) return plaintext;   // 맥 전환(시크릿 배포) 전 — 응답 암호화도 단계적
        // A fresh random 12-byte nonce is drawn on every call, so encrypting the same text twice
        // gives different output.
        var iv = RandomNumberGenerator.GetBytes(12);
        var plain = Encoding.UTF8.GetBytes(plaintext);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(iv, plain, cipher, tag);
        // The blob is nonce, ciphertext, then tag. For a 5-byte plaintext that is 12 + 5 + 16 = 33
        // bytes, which Base64 turns into 44 characters after the "E1:" prefix.
        var blob = new byte[12 + cipher.Length + 16];
        Buffer.BlockCopy(iv, 0, blob, 0, 12);
        Buffer.BlockCopy(cipher, 0, blob, 12, cipher.Length);
        Buffer.BlockCopy(tag, 0, blob, 12 + cipher.Length, 16);
        return Prefix + Convert.ToBase64String(blob);
    }
}

public static class NetUtil
{
    /// <summary>활성 IPv4(와이파이/이더넷) 1개 — 내 LAN IP 탐색용.</summary>
    public static string LocalIPv4()
    {
        // Connecting a UDP socket sends no packet; it only makes the OS pick a route and bind the
        // local address it would use, which is then read back.
        try
        {
            // UDP connect trick: 실제 라우팅되는 IPv4
            using var s = new System.Net.Sockets.Socket(
                System.Net.Sockets.AddressFamily.InterNetwork,
                System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
            s.Connect("8.8.8.8", 65530);
            // A loopback endpoint is not a LAN address, so in that case control falls through to
            // scanning the interfaces.
            if (s.LocalEndPoint is System.Net.IPEndPoint ep && !System.Net.IPAddress.IsLoopback(ep.Address))
                return ep.Address.ToString();
        }
        catch { }
        try
        {
            // Fallback scan: returns the first IPv4 address on an interface that is up and not
            // loopback, in the order the OS lists interfaces.
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                    if (ua.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(ua.Address))
                        return ua.Address.ToString();
            }
        }
        catch { }
        // An empty string means both attempts failed or found nothing; errors are swallowed and
        // never reach the caller.
        return "";
    }
}

/// <summary>gate_session_photos 저장소 — ProgramData\ParkingCapture\gatephotos\{id}_{entry|exit}.jpg, 30일 보관.</summary>
public static class PhotoStore
{
    /// <summary>
    /// Recomputed on each access from the machine-wide application data folder, so every user
    /// account on the machine shares the same photos.
    /// </summary>
    public static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "ParkingCapture", "gatephotos");
    /// <summary>
    /// Restricting which to "entry" or "exit" also limits file names to the {id}_{which}.jpg
    /// pattern that Cleanup's *.jpg scan covers.
    /// </summary>
    public static bool ValidWhich(string which) => which is "entry" or "exit";
    static string PhotoPath(long sessionId, string which) => Path.Combine(Dir, $"{sessionId}_{which}.jpg");
    public static void Save(long sessionId, string which, byte[] jpeg)
    {
        if (!ValidWhich(which)) return;
        // Creates the folder if needed and overwrites any earlier photo for the same session and
        // side, which also refreshes its write time. Failures are swallowed, so a photo can be
        // lost without notice.
        try { Directory.CreateDirectory(Dir); File.WriteAllBytes(PhotoPath(sessionId, which), jpeg); } catch { }
    }
    public static byte[]? Get(long sessionId, string which)
    {
        if (!ValidWhich(which)) return null;
        // Null covers an invalid which, a missing file and any read error alike.
        try { var p = PhotoPath(sessionId, which); return File.Exists(p) ? File.ReadAllBytes(p) : null; } catch { return null; }
    }
    public static void Cleanup(int days = 30)
    {
        try
        {
            if (!Directory.Exists(Dir)) return;
            // Age is judged by last write time. With days = 30, a file last written 31 days ago is
            // deleted and one written 29 days ago is kept. A failed delete skips only that file.
            var cutoff = DateTime.UtcNow.AddDays(-days);
            foreach (var f in Directory.GetFiles(Dir, "*.jpg"))
                if (File.GetLastWriteTimeUtc(f) < cutoff) { try { File.Delete(f); } catch { } }
        }
        catch { }
    }
}

/// <summary>ONNX Runtime 세션 — CUDA(단일 GPU)를 우선 시도하고, 사용 불가 시 CPU 멀티스레드로 폴백.</summary>
public static class OrtSession
{
    /// <summary>
    /// Makes sure only the outcome of the first Create call is logged; later calls log nothing.
    /// </summary>
    static bool _logged;
    /// <summary>
    /// Reflects the most recent Create call, so it can change if a later session falls back to CPU.
    /// </summary>
    public static bool UsingGpu { get; private set; }

    /// <summary>
    /// A new options object is built on each call, so the CUDA provider added on the GPU attempt
    /// does not carry over to the CPU fallback.
    /// </summary>
    static Microsoft.ML.OnnxRuntime.SessionOptions BaseOptions() => new()
    {
        IntraOpNumThreads = Math.Max(1, Environment.ProcessorCount),
        InterOpNumThreads = 1,
        ExecutionMode = Microsoft.ML.OnnxRuntime.ExecutionMode.ORT_SEQUENTIAL,
        GraphOptimizationLevel = Microsoft.ML.OnnxRuntime.GraphOptimizationLevel.ORT_ENABLE_ALL,
    };

    public static Microsoft.ML.OnnxRuntime.InferenceSession Create(string onnxPath)
    {
        try
        {
            using var opts = BaseOptions();
            // Asks for CUDA on device 0. If the provider or the session cannot be created, the
            // exception sends control to the CPU path below.
            opts.AppendExecutionProvider_CUDA(0);
            var s = new Microsoft.ML.OnnxRuntime.InferenceSession(onnxPath, opts);
            UsingGpu = true;
            if (!_logged) { FileLog.Write("[ort] GPU(CUDA) 판독 활성 — device 0"); _logged = true; }
            return s;
        }
        catch (Exception ex)
        {
            UsingGpu = false;
            if (!_logged) { FileLog.Write("[ort] CUDA 사용 불가 → CPU 판독 폴백: " + ex.Message); _logged = true; }
        }
        // The CPU attempt has no catch, so if the model cannot load at all, the exception reaches
        // the caller.
        using var cpuOpts = BaseOptions();
        return new Microsoft.ML.OnnxRuntime.InferenceSession(onnxPath, cpuOpts);
    }
}

/// <summary>다중 프레임 투표 — 프레임별 (번호, 최대 OCR conf) 누적, 파손 OCR에 강함.
/// Vote: 신뢰 샘플(conf≥0.9) 1장이면 채택, 아니면 누적 conf 합 최고 번호(반복 ≥2가 유리).</summary>
public sealed class PlateVoter
{
    /// <summary>
    /// A plate seen only once is accepted only when it is the track's sole sample and its
    /// confidence is at least 0.9.
    /// </summary>
    const float SingleConf = 0.9f;
    /// <summary>
    /// Only the first 12 readings of a track are kept; later ones are ignored until Drop or Clear.
    /// </summary>
    const int MaxSamples = 12;
    /// <summary>
    /// Maps track id to its readings in arrival order. State lives until Drop or Clear, so callers
    /// must remove tracks that are finished.
    /// </summary>
    readonly Dictionary<int, List<(string Plate, float Conf)>> _acc = new();

    public void Add(int trackId, string plate, float conf)
    {
        // Null or empty OCR text is never counted as a vote.
        if (string.IsNullOrEmpty(plate)) return;
        if (!_acc.TryGetValue(trackId, out var l)) { l = new List<(string, float)>(); _acc[trackId] = l; }
        if (l.Count < MaxSamples) l.Add((plate, conf));
    }

    public (string? plate, float weight, int votes, int samples) Vote(int trackId)
    {
        // An unknown track returns (null, 0, 0, 0).
        if (!_acc.TryGetValue(trackId, out var l) || l.Count == 0) return (null, 0, 0, 0);
        // Groups readings by exact plate string and picks the group with the highest confidence
        // sum. On a tie the group seen first wins, because GroupBy keeps first-seen order and
        // OrderByDescending is stable.
        var best = l.GroupBy(r => r.Plate).Select(g => (plate: g.Key, sum: g.Sum(r => r.Conf), max: g.Max(r => r.Conf), n: g.Count()))
            .OrderByDescending(g => g.sum).First();
        // Example: A at 0.6 and 0.5 plus B at 0.95 gives sums of 1.1 and 0.95. A wins with two
        // votes and is accepted. B alone at 0.95 would be accepted only if it were the sole
        // sample.
        bool ok = best.n >= 2 || (l.Count == 1 && best.max >= SingleConf);
        // The weight returned is the winning group's highest single confidence, not its sum. When
        // the vote fails the plate is null, but the other counts are still filled in.
        return (ok ? best.plate : null, best.max, best.n, l.Count);
    }

    /// <summary>
    /// Forgets a finished track so its readings do not mix into a later track that reuses the id.
    /// </summary>
    public void Drop(int trackId) => _acc.Remove(trackId);
    public void Clear() => _acc.Clear();
}
