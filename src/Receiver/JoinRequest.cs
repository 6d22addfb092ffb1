using System.Web;

namespace LansaLin.Receiver;

/// <summary>
/// A launch link: lansalin2027://join (or teach)?server=HOST:PORT&amp;room=ROOM&amp;token=TOKEN&amp;name=NAME.
/// </summary>
internal sealed record JoinRequest(string Host, int Port, string Room, string Token, string Name)
{
    internal static bool IsKind(string launch, string kind) =>
        Uri.TryCreate(launch, UriKind.Absolute, out var uri) && uri.Scheme == "lansalin2027" && uri.Host == kind;

    /// <summary>
    /// Throws FormatException on a link of another kind or without a server, room, token or name.
    /// </summary>
    internal static JoinRequest Parse(string launch, string kind = "join")
    {
        if (!IsKind(launch, kind)) throw new FormatException("강의 입장 링크가 아닙니다.");
        var query = HttpUtility.ParseQueryString(new Uri(launch).Query);
        string Field(string name) => string.IsNullOrEmpty(query[name]) ? throw new FormatException($"{name} 값이 없습니다.") : query[name]!;
        var server = Field("server");
        var colon = server.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(server[(colon + 1)..], out var port) || port is < 1 or > 65535)
            throw new FormatException("서버 주소가 올바르지 않습니다.");
        return new JoinRequest(server[..colon], port, Field("room"), Field("token"), Field("name"));
    }
}
