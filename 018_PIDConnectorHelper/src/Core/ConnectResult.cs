namespace PIDConnectorHelper.Core;
/// <summary>
/// 연결 실행 결과.
/// </summary>
public record ConnectResult(bool Success, string? ErrorMessage)
{
    /// <summary>정상 완료 결과를 생성합니다.</summary>
    public static ConnectResult Ok() => new(true, null);

    /// <summary>실패 결과를 생성합니다.</summary>
    public static ConnectResult Error(string msg) => new(false, msg);
}
