/*
 * Queues public chat for the UI, and records which senders have messages on screen so a removal
 * request is passed on only when it would change something. Add drops whispers, turns a sender-0
 * remove command into a removal update after discarding that sender's queued messages, and formats
 * other system messages. Take dequeues updates in order and keeps the displayed record, capped at
 * historyLimit messages. All state is guarded by one lock, and MakeRoom runs before each enqueue
 * so pending stays below capacity.
 */
namespace LansaLin.Receiver;

/// <summary>
/// Add queues updates with exactly one of Message or RemoveSender set.
/// </summary>
internal sealed record PublicChatUpdate(ChatMessage? Message = null, uint? RemoveSender = null);

internal sealed class PublicChatBuffer
{
    internal const int HistoryLimit = 200;
    internal const int Capacity = 512;
    private const string RemovePrefix = "@participant-chat-remove:";
    private readonly int historyLimit;
    private readonly int capacity;
    private readonly object gate = new();
    private readonly LinkedList<PublicChatUpdate> pending = new();
    private readonly LinkedList<uint> displayed = new();
    /// <summary>
    /// How many entries each sender has in displayed, so presence is checked without scanning.
    /// </summary>
    private readonly Dictionary<uint, int> displayedCounts = new();
    /// <summary>
    /// Senders with a removal already queued, so a second one is not added.
    /// </summary>
    private readonly HashSet<uint> removals = new();

    internal PublicChatBuffer(int historyLimit = HistoryLimit, int capacity = Capacity)
    {
        // capacity must exceed historyLimit; MakeRoom relies on this to always find a message to
        // evict.
        if (historyLimit < 1 || capacity <= historyLimit)
            throw new ArgumentOutOfRangeException(nameof(capacity));
        this.historyLimit = historyLimit;
        this.capacity = capacity;
    }

    internal void Add(ChatMessage message)
    {
        if (message.Whisper) return;
        lock (gate)
        {
            if (message.Sender == 0 && message.Text.StartsWith(RemovePrefix, StringComparison.Ordinal))
            {
                // A command whose id does not parse is ignored.
                if (!uint.TryParse(message.Text.AsSpan(RemovePrefix.Length), out var sender)) return;
                for (var node = pending.First; node is not null;)
                {
                    var next = node.Next;
                    // The sender's queued messages are dropped even when no removal update
                    // follows.
                    if (node.Value.Message?.Sender == sender) pending.Remove(node);
                    node = next;
                }
                // A removal is queued only for a sender that Take has recorded as displayed and
                // that has no removal already pending.
                if (displayedCounts.ContainsKey(sender) && !removals.Contains(sender))
                {
                    MakeRoom();
                    removals.Add(sender);
                    pending.AddLast(new PublicChatUpdate(null, sender));
                }
                return;
            }

            var text = message.Sender == 0 ? LectureSystemMessages.Format(message.Text) : message.Text;
            // A system message that Format maps to null is not shown.
            if (text is null) return;
            MakeRoom();
            pending.AddLast(new PublicChatUpdate(message with { Text = text }));
        }
    }

    private void MakeRoom()
    {
        if (pending.Count < capacity) return;
        // Removals for senders that are no longer displayed go first.
        for (var node = pending.First; node is not null;)
        {
            var next = node.Next;
            if (node.Value.RemoveSender is { } sender && !displayedCounts.ContainsKey(sender))
            {
                pending.Remove(node);
                removals.Remove(sender);
            }
            node = next;
        }
        if (pending.Count < capacity) return;

        var oldest = pending.First;
        while (oldest is not null && oldest.Value.RemoveSender.HasValue) oldest = oldest.Next;
        // This should not be reached: queued removals left here are for displayed senders, and
        // there are at most historyLimit of those, which is fewer than capacity.
        if (oldest is null) throw new InvalidOperationException("공개 채팅 버퍼 상태가 올바르지 않습니다.");
        pending.Remove(oldest);
    }

    internal PublicChatUpdate[] Take(int maximum)
    {
        lock (gate)
        {
            var updates = new List<PublicChatUpdate>(Math.Min(maximum, pending.Count));
            while (updates.Count < maximum && pending.First is { } node)
            {
                var update = node.Value;
                pending.RemoveFirst();
                if (update.RemoveSender is { } sender)
                {
                    // A removal erases the sender from the displayed record completely.
                    removals.Remove(sender);
                    displayedCounts.Remove(sender);
                    for (var shown = displayed.First; shown is not null;)
                    {
                        var next = shown.Next;
                        if (shown.Value == sender) displayed.Remove(shown);
                        shown = next;
                    }
                }
                else
                {
                    var messageSender = update.Message!.Sender;
                    displayed.AddLast(messageSender);
                    displayedCounts[messageSender] = displayedCounts.GetValueOrDefault(messageSender) + 1;
                    // With a limit of 200, the 201st message evicts the oldest entry and
                    // decrements that sender's count, removing the sender at zero.
                    if (displayed.Count > historyLimit)
                    {
                        var oldest = displayed.First!.Value;
                        displayed.RemoveFirst();
                        if (--displayedCounts[oldest] == 0) displayedCounts.Remove(oldest);
                    }
                }
                updates.Add(update);
            }
            return updates.ToArray();
        }
    }

    /// <summary>
    /// Drops queued updates and forgets what is displayed.
    /// </summary>
    internal void Clear()
    {
        lock (gate)
        {
            pending.Clear();
            displayed.Clear();
            displayedCounts.Clear();
            removals.Clear();
        }
    }
}
