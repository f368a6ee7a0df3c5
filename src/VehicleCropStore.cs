/*
 * Keeps one JPEG per plate string in a vehicle_crops folder beside the executable, named from the
 * plate's MD5 hash; Save overwrites any earlier image for that plate, Get reads it back, and both
 * swallow I/O errors.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ParkingCapture;

/// <summary>
/// 번호별 차량 이미지 저장소.
/// 키 = 번호의 해시, 한 번호당 1장(같은 번호는 덮어씀).
/// 위치 = exe 디렉터리/vehicle_crops.
/// </summary>
internal static class VehicleCropStore
{
    private static string Dir => Path.Combine(AppContext.BaseDirectory, "vehicle_crops");

    private static string PathFor(string plate)
    {
        var hash = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(plate))).ToLowerInvariant();
        // The file name is the first 16 of the 32 lowercase hex digest characters.
        return Path.Combine(Dir, hash[..16] + ".jpg");
    }

    public static void Save(string plate, byte[] jpeg)
    {
        // An empty plate or zero-length image writes nothing.
        if (string.IsNullOrEmpty(plate) || jpeg.Length == 0) return;
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllBytes(PathFor(plate), jpeg);
        }
        catch { }
    }

    public static byte[]? Get(string plate)
    {
        try
        {
            var path = PathFor(plate);
            // Null means nothing stored for this plate, or the read failed.
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch { return null; }
    }
}
