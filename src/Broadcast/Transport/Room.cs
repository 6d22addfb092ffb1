namespace LansaLin.Broadcast.Transport;

/// <summary>
/// A participant as the teacher sees it. Role 10 주강사, 11 보조강사, 50 참관, 254 게스트, other 학생.
/// </summary>
internal sealed record TeacherParticipant(uint Key, string Name, int Role, bool CanChat, bool CanInvite);

internal enum ParticipantAction { Invite, Revoke }

/// <summary>
/// One room message. Casters are the keys now speaking.
/// </summary>
internal sealed record RoomSnapshot(int Revision, uint Self, TeacherParticipant[] Participants, uint[] Casters, string Notice);

/// <summary>
/// A chat line, or with RemovePublic the withdrawal of that sender's public chat. Recipient is null
/// when public.
/// </summary>
internal sealed record ChatUpdate(uint Sender, string Name, string Text, uint? Recipient, bool RemovePublic);

/// <summary>
/// The teacher's view of the room: the newest snapshot and the chat updates not yet drained.
/// </summary>
internal sealed class Room(uint self)
{
    private readonly object gate = new();
    private readonly List<ChatUpdate> messages = [];
    private RoomSnapshot? latest;
    internal uint Self { get; } = self;

    internal TeacherParticipant? Find(uint key) =>
        Volatile.Read(ref latest)?.Participants.FirstOrDefault(participant => participant.Key == key);

    /// <summary>
    /// Null when nothing is newer than that revision.
    /// </summary>
    internal RoomSnapshot? ReadSnapshot(int revision) =>
        Volatile.Read(ref latest) is { } snapshot && snapshot.Revision > revision ? snapshot : null;

    internal ChatUpdate[] DrainMessages()
    {
        lock (gate)
        {
            var drained = messages.ToArray();
            messages.Clear();
            return drained;
        }
    }

    internal void Update(TeacherParticipant[] participants, uint[] casters, string notice) =>
        Volatile.Write(ref latest, new RoomSnapshot((latest?.Revision ?? -1) + 1, Self, participants, casters, notice));

    internal void Add(ChatUpdate update)
    {
        lock (gate) messages.Add(update);
    }
}
