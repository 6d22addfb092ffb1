using System.Net;
using System.Text.RegularExpressions;

namespace LansaLin.Ubuntu;

internal static class ChatFallback
{
    // HTML이 들어 있으면 태그를 걷어 낸 일반 텍스트를 폴백에 넘긴다.
    // 태그 정규식에는 시간 제한을 두고, 시간을 넘기면 태그를 걷지 않고 디코딩만 한다.
    internal static string Plain(string message)
    {
        // Tags are removed before decoding, so encoded "&lt;b&gt;" survives as the literal text
        // "<b>".
        try { return WebUtility.HtmlDecode(Regex.Replace(message ?? "", "<[^>]*>", "", RegexOptions.None, TimeSpan.FromMilliseconds(100))); }
        catch (RegexMatchTimeoutException) { return WebUtility.HtmlDecode(message ?? ""); }
    }
}
