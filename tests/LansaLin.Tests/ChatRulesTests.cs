/*
 * Tests PublicChatBuffer, which queues public chat updates for display, and ChatMessageText, which
 * turns a small HTML subset into Avalonia inlines. The buffer tests feed messages and withdrawal
 * notices through Add. They compare what Take hands out, written as "sender:text", or "-sender"
 * for a removal. The buffer's history of shown messages decides whether a withdrawal drops pending
 * messages, queues a removal or does nothing. The HTML tests flatten the inline tree into a
 * bracketed string that records only locally set styles, and they check the fallback to plain text
 * on deep nesting or too many tokens.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using LansaLin.Receiver;
using LansaLin.Receiver.Mac;

namespace LansaLin.Tests;

public class ChatRulesTests
{
    /// <summary>
    /// The name is "n" plus the sender id; sender 0 is the one the buffer treats as the system, as
    /// the formatting test shows.
    /// </summary>
    private static ChatMessage Say(uint sender, string text, bool whisper = false) => new(sender, "n" + sender, text, whisper, 0);

    /// <summary>
    /// A system message withdrawing a sender's chat, with the id written as text after the marker.
    /// </summary>
    private static ChatMessage Withdraw(string sender) => Say(0, "@participant-chat-remove:" + sender);

    private static string Describe(PublicChatUpdate update) =>
        update.RemoveSender is { } sender ? "-" + sender : update.Message!.Sender + ":" + update.Message.Text;

    /// <summary>
    /// Take(100) is more than any of these tests queues, so each Drain empties the buffer.
    /// </summary>
    private static string[] Drain(PublicChatBuffer buffer) => buffer.Take(100).Select(Describe).ToArray();

    [Fact]
    public void Buffer_WhenFull_EvictsOldestMessageButKeepsRemovals()
    {
        // The history remembers 2 shown messages, and at most 3 updates wait to be taken.
        var buffer = new PublicChatBuffer(historyLimit: 2, capacity: 3);
        buffer.Add(Say(1, "a"));
        Assert.Equal(["1:a"], Drain(buffer));

        // Message a has already been shown, so its withdrawal queues a removal rather than
        // dropping anything.
        buffer.Add(Withdraw("1"));
        buffer.Add(Say(2, "b"));
        buffer.Add(Say(2, "c"));
        // The fourth pending update overflows capacity 3: the oldest message, b, is dropped, while
        // the older removal stays.
        buffer.Add(Say(2, "d"));

        Assert.Equal(["-1", "2:c", "2:d"], Drain(buffer));
    }

    [Fact]
    public void Withdrawal_BeforeDisplay_DropsThatSendersPendingMessages()
    {
        var buffer = new PublicChatBuffer();
        buffer.Add(Say(1, "a"));
        buffer.Add(Say(2, "b"));
        buffer.Add(Say(1, "c"));
        // Withdrawing sender 1 drops both of its pending messages and queues no removal, since
        // nothing of sender 1 was shown; withdrawing an unknown sender changes nothing.
        buffer.Add(Withdraw("1"));
        buffer.Add(Withdraw("x"));

        Assert.Equal(["2:b"], Drain(buffer));
    }

    [Fact]
    public void Withdrawal_AfterDisplay_QueuesOneRemovalPerSender()
    {
        var buffer = new PublicChatBuffer();
        buffer.Add(Say(1, "a"));
        buffer.Add(Say(1, "b"));
        Drain(buffer);

        buffer.Add(Withdraw("1"));
        // Repeated withdrawals of the same sender collapse into one removal.
        buffer.Add(Withdraw("1"));
        Assert.Equal(["-1"], Drain(buffer));

        // Nothing of sender 1 is on screen any more.
        buffer.Add(Withdraw("1"));
        Assert.Empty(Drain(buffer));
    }

    [Fact]
    public void Withdrawal_OfSenderScrolledOutOfHistory_QueuesNothing()
    {
        var buffer = new PublicChatBuffer(historyLimit: 2, capacity: 3);
        buffer.Add(Say(1, "a"));
        buffer.Add(Say(2, "b"));
        // Three shown messages with a history of 2 leave only senders 2 and 3 remembered.
        buffer.Add(Say(3, "c"));
        Drain(buffer);

        buffer.Add(Withdraw("1"));
        buffer.Add(Withdraw("2"));

        Assert.Equal(["-2"], Drain(buffer));
    }

    [Fact]
    public void SystemMessages_AreFormattedOrSuppressed()
    {
        var buffer = new PublicChatBuffer();
        buffer.Add(Say(0, "@joined:Kim"));
        buffer.Add(Say(0, "@left:Lee"));
        buffer.Add(Say(0, "@mute:Kim"));
        buffer.Add(Say(0, "plain notice"));
        // Only sender 0 gets system formatting; the same text from sender 5 passes through raw.
        buffer.Add(Say(5, "@joined:me"));
        buffer.Add(Say(6, "secret", whisper: true));

        // Joins and leaves become Korean notices carrying the name, mute notices and whispers are
        // dropped, and plain text from sender 0 stays as it is.
        Assert.Equal(["0:Kim 님이 입장했습니다.", "0:Lee 님이 나갔습니다.", "0:plain notice", "5:@joined:me"], Drain(buffer));
    }

    /// <summary>
    /// A run gives its text and a span gives [style:children]; any other inline would show as ?,
    /// which no expectation contains, so line breaks arrive as newlines inside runs.
    /// </summary>
    private static string Describe(Inline inline) => inline switch
    {
        Run run => run.Text ?? "",
        Span span => "[" + Style(span) + ":" + string.Concat(span.Inlines.Select(Describe)) + "]",
        _ => "?"
    };

    /// <summary>
    /// Lists only properties set on the span itself, so inherited values never appear; the fixed
    /// order is weight, style, underline, colour as 8 ARGB hex digits, then size after @.
    /// </summary>
    private static string Style(Span span) =>
        (span.IsSet(TextElement.FontWeightProperty) ? span.FontWeight.ToString() : "")
        + (span.IsSet(TextElement.FontStyleProperty) ? span.FontStyle.ToString() : "")
        + (span.IsSet(Inline.TextDecorationsProperty) ? "Underline" : "")
        + (span.Foreground is SolidColorBrush brush && span.IsSet(TextElement.ForegroundProperty) ? "#" + brush.Color.ToUInt32().ToString("x8") : "")
        + (span.IsSet(TextElement.FontSizeProperty) ? "@" + span.FontSize : "");

    private static string Describe(TextBlock block) => string.Concat(block.Inlines!.Select(Describe));

    [AvaloniaFact]
    public void Html_SubsetBecomesStyledInlines()
    {
        var block = ChatMessageText.Create(
            "<b>bold<i>it</b>after</i><U>un</u><font color=\"ff0000\" style=\"font-size:12pt\">red</font>"
            + "a<br>b &amp; &lt;c&gt;<blink>x</blink><!-- note -->");

        // The result tells apart styling that HTML nesting alone would suggest from what the
        // parser does. An outer unstyled span wraps everything, and </b> closes the italic inside
        // it as well, so "after" is plain and the later </i> is ignored. Tag names ignore case, a
        // colour without # gets full alpha, and 12pt becomes 16 (12 × 4 / 3). Also, <br> becomes a
        // newline, entities are decoded, the unknown blink tag keeps only its text, and the
        // comment vanishes.
        Assert.Equal("[:[Bold:bold[Italic:it]]after[Underline:un][#ffff0000@16:red]a\nb & <c>x]", Describe(block));
        Assert.Equal(24, block.LineHeight);
    }

    [AvaloniaFact]
    public void Html_TooDeepNesting_FallsBackToPlainText()
    {
        // depth <i> openings, followed by text whose entities decode to "x <b>".
        static string Nested(int depth) => string.Concat(Enumerable.Repeat("<i>", depth)) + "x &lt;b&gt;";

        // 31 open tags still render as styled inlines.
        Assert.Contains("x <b>", Describe(ChatMessageText.Create(Nested(31))));

        // At 32 the parser gives up: Text carries the decoded plain text and no inlines are built.
        var fallback = ChatMessageText.Create(Nested(32));
        Assert.Equal("x <b>", fallback.Text);
        Assert.Empty(Describe(fallback));
    }

    [AvaloniaFact]
    public void Html_TooManyTokens_FallsBackToPlainText()
    {
        // 2048 text-and-break pairs make 4096 tokens; the flattened result is 2048 a's and 2048
        // newlines inside the outer "[:" and "]".
        var limit = string.Concat(Enumerable.Repeat("a<br>", 2048));
        Assert.Equal(4096, Describe(ChatMessageText.Create(limit)).Length - 3);

        // One more token tips it over: the fallback text keeps the letters and decoded entities
        // but drops the breaks.
        var fallback = ChatMessageText.Create(limit + "&amp;");
        Assert.Equal(new string('a', 2048) + "&", fallback.Text);
        Assert.Empty(Describe(fallback));
    }
}
