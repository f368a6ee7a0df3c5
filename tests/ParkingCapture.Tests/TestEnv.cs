// 테스트 공통: tests/run.sh가 띄운 서버 스탠드인 주소와 시드 계정. ConfigStore 등 전역 상태를 공유하므로 순차 실행.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ParkingCapture.Tests;

static class TestEnv
{
    /// <summary>
    /// PARKING_SERVER_URL overrides the local port 8000 default, and the account below must exist
    /// on that server.
    /// </summary>
    public static string ServerUrl => Environment.GetEnvironmentVariable("PARKING_SERVER_URL") ?? "http://127.0.0.1:8000";
    public const string Email = "operator@example.com", Password = "capture123";
}
