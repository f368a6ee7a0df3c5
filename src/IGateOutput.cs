using System;
using System.IO.Ports;
using System.Net.Sockets;

namespace ParkingCapture;

/// <summary>
/// 차단기 신호 출력 추상화.
/// 전송 방식은 <see cref="IGateTransport"/> 아래에 두어 시리얼·TCP·UDP·파일 공유를 교체 가능하게 한다.
/// </summary>
public interface IGateOutput : IDisposable
{
    /// <summary>설정이 켜져 있고 실제 출력 준비가 됐는지.</summary>
    bool Enabled { get; }

    /// <summary>입차 허용 — 개방 신호 송출.</summary>
    void AllowEntry();

    /// <summary>입차 불허 — 차단 신호 송출.</summary>
    void DenyEntry();
}

/// <summary>
/// 차단기 신호 전송 계층 — 시리얼/TCP/UDP/파일공유를 동일한 Send("한 줄") 계약 뒤에 숨긴다.
/// </summary>
public interface IGateTransport : IDisposable
{
    /// <summary>한 줄 명령 전송.</summary>
    void Send(string command);
}
