namespace LansaLin.Receiver;

/// <summary>
/// A chat line. Recipient uint.MaxValue is everyone; sender 0 is the server's own system message.
/// </summary>
internal sealed record ChatMessage(uint Sender, string Name, string Text, bool Whisper, uint Recipient);

internal sealed record LectureParticipant(uint Key, string Name);

/// <summary>
/// What a student sees of the lecture. Ready is true while a broadcast is live.
/// </summary>
internal sealed record LectureSnapshot(bool Ready, bool CanChat, string Notice, LectureParticipant[] Participants);

/// <summary>
/// The student's own voice state. Generation rises on every invite, revoke and stop.
/// </summary>
internal sealed class VoiceSnapshot(bool invited, bool accepted, int generation, int slot)
{
    internal bool Invited { get; } = invited;
    internal bool Accepted { get; } = accepted;
    internal bool CanSend => Accepted;
    internal int Generation { get; } = generation;
    internal int Slot { get; } = slot;
    internal bool Allows(int generation) => CanSend && generation == Generation;
}

/// <summary>
/// A broadcast frame: raw BGRA, or an encoded image that takes precedence.
/// </summary>
internal sealed record ScreenFrame(int Width, int Height, byte[] Bgra, byte[]? EncodedImage = null);

internal enum ShapeStyle { None, Pencil, Line, RectanglePen, EllipsePen, RectangleFill, EllipseFill, Text, Arrow }

internal sealed record BoardPoint(double X, double Y);

/// <summary>
/// A whiteboard shape in the screen's source pixels. Color is ARGB.
/// </summary>
internal sealed record BoardShape(ShapeStyle Style, BoardPoint[] Points, uint Color, double Size, string Text, string Font);

/// <summary>
/// The whiteboard shapes drawn over the screen, replaced whole by each board message.
/// </summary>
internal sealed class WhiteboardState
{
    private BoardShape[] snapshot = [];
    internal BoardShape[] Snapshot => Volatile.Read(ref snapshot);
    internal event Action? Changed;

    internal void Replace(BoardShape[] shapes)
    {
        Volatile.Write(ref snapshot, shapes);
        Changed?.Invoke();
    }
}

internal static class LectureSystemMessages
{
    /// <summary>
    /// "@joined:NAME" and "@left:NAME" become sentences; any other text starting with "@" shows
    /// nothing, and anything else stays as it is.
    /// </summary>
    internal static string? Format(string text) =>
        text.StartsWith("@joined:", StringComparison.Ordinal) ? $"{text[8..]} 님이 입장했습니다."
        : text.StartsWith("@left:", StringComparison.Ordinal) ? $"{text[6..]} 님이 나갔습니다."
        : text.StartsWith('@') ? null : text;
}
