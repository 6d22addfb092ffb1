/*
 * Supplies the teacher window's look on top of MacAppearance: a few fixed brushes, factories for
 * headings, captions, dividers and participant entries, and window styles keyed by button classes.
 * Apply installs the styles on one window, so each window that uses the teacher-action,
 * teacher-primary, broadcast-control, broadcast-live or ink-tool classes needs its own call.
 * SetIconActive and Person work on individual controls and do not depend on Apply having run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using LansaLin.Broadcast.Transport;
using Path = Avalonia.Controls.Shapes.Path;

namespace LansaLin.Receiver.Mac;

internal static class TeacherAppearance
{
    internal static readonly IBrush Paper = new SolidColorBrush(Color.Parse("#FCFCFB"));
    private static readonly IBrush ActionSurface = new SolidColorBrush(Color.Parse("#F7F7F7"));
    private static readonly IBrush ActiveIcon = new SolidColorBrush(Color.Parse("#C45200"));
    private static readonly IBrush BroadcastStart = new SolidColorBrush(Color.Parse("#1766C2"));
    private static readonly IBrush BroadcastStop = new SolidColorBrush(Color.Parse("#C43036"));

    /// <summary>
    /// Recolors a button's glyph to show whether its tool or mode is on.
    /// </summary>
    internal static void SetIconActive(Button button, bool active)
    {
        // Only a Path set directly as Content is touched; a button with any other content is left
        // unchanged. When inactive, the stroke goes back to the shared muted brush.
        if (button.Content is Path path) path.Stroke = active ? ActiveIcon : MacAppearance.Muted;
    }

    internal static TextBlock Heading(string text) => new()
    {
        Text = text, FontSize = 14, FontWeight = FontWeight.SemiBold,
        Foreground = MacAppearance.Ink, VerticalAlignment = VerticalAlignment.Center
    };

    internal static TextBlock Caption(string text) => new()
    {
        Text = text, FontSize = 12, Foreground = MacAppearance.Muted,
        VerticalAlignment = VerticalAlignment.Center
    };

    internal static Border Divider() => new() { Height = 1, Background = MacAppearance.Line };

    /// <summary>
    /// Builds a two-line entry with the name above a caption of role and status.
    /// </summary>
    internal static Control? Person(TeacherParticipant? participant, uint[] casters)
    {
        // With no participant there is no entry, so callers must handle a null control.
        if (participant is null) return null;
        // A participant counts as speaking when their key is in the casters list; this is a linear
        // scan of the array.
        var speaking = casters.Contains(participant.Key);
        var name = Heading(participant.Name);
        // Shrinks the heading from its default of 14 so names fit a dense list.
        name.FontSize = 13;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        // Roles 10, 11, 50 and 254 get their own labels and any other value falls back to the last
        // one. Tags are appended in a fixed order. For example, role 11 while speaking with chat
        // disabled reads "보조강사 · 음성 참여 · 채팅 제한".
        var role = Caption((participant.Role switch
        {
            10 => "주강사", 11 => "보조강사", 50 => "참관", 254 => "게스트", _ => "학생"
        }) + (speaking ? " · 음성 참여" : "") + (participant.CanChat ? "" : " · 채팅 제한"));
        role.TextTrimming = TextTrimming.CharacterEllipsis;
        return new StackPanel { Spacing = 1,
            Children = { name, role }
        };
    }

    internal static void Apply(Window window)
    {
        // The base Mac styles are added first, so the styles added below can override them.
        MacAppearance.Apply(window);
        // Button glyphs use the same geometric center as the side controls.
        window.Styles.Add(new Style(selector => selector.OfType<Button>())
        {
            Setters =
            {
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });
        window.Styles.Add(new Style(selector => selector.OfType<Button>().Class("teacher-action"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 5)),
                new Setter(TemplatedControl.BackgroundProperty, ActionSurface),
                new Setter(TemplatedControl.BorderBrushProperty, MacAppearance.Line),
                new Setter(TemplatedControl.ForegroundProperty, MacAppearance.Ink),
                new Setter(Layoutable.MinHeightProperty, 30.0)
            }
        });
        window.Styles.Add(new Style(selector => selector.OfType<Button>().Class("teacher-primary"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, MacAppearance.Accent),
                new Setter(TemplatedControl.BorderBrushProperty, MacAppearance.Accent),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold)
            }
        });
        window.Styles.Add(new Style(selector => selector.OfType<Button>().Class("broadcast-control"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, BroadcastStart),
                new Setter(TemplatedControl.BorderBrushProperty, BroadcastStart)
            }
        });
        // This style is added after the plain broadcast-control style. A button carrying both
        // classes therefore gets the stop brushes instead of the start brushes.
        window.Styles.Add(new Style(selector => selector.OfType<Button>().Class("broadcast-control").Class("broadcast-live"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, BroadcastStop),
                new Setter(TemplatedControl.BorderBrushProperty, BroadcastStop)
            }
        });
        // This style targets the named content presenter inside the template of a disabled
        // ink-tool button. Making its background and border transparent removes the theme's
        // disabled fill from that part.
        window.Styles.Add(new Style(selector => selector.OfType<Button>().Class("ink-tool").Class(":disabled")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                new Setter(ContentPresenter.BorderBrushProperty, Brushes.Transparent),
                // Unavailable tools stay visible, but never masquerade as the current stroke in darkroom.
                new Setter(Visual.OpacityProperty, 0.45)
            }
        });
        // TeacherApp is a dense utility panel, not the marketing-style preference form.
        window.Styles.Add(new Style(selector => selector.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 7)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0))
            }
        });
    }
}
