/*
 * Builds Avalonia controls with one shared palette and installs the window styles they depend on.
 * Tool marks its buttons with the "tool" class, and they only take the 34-unit transparent look in
 * windows that Apply was called on, which also supplies the "selected" and "quiet" classes.
 * Describe sets the tool tip and the accessible name together, and Tool uses it for every button.
 * Frame ties a border's colour to the window's activation events.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Layout;
using Avalonia.Media;

namespace LansaLin.Receiver.Mac;

/// <summary>
/// The shared look of every window: colours, icons, tool buttons, header bands, dialog frames and
/// chat lines. TeacherAppearance layers the teacher's styles over it.
/// </summary>
internal static class MacAppearance
{
    /// <summary>
    /// Kept as a Color as well as a brush, for code that needs the raw colour.
    /// </summary>
    internal static readonly Color AccentColor = Color.Parse("#1766C2");
    internal static readonly IBrush Accent = new SolidColorBrush(AccentColor);
    internal static readonly IBrush Ink = new SolidColorBrush(Color.Parse("#1D1D1F"));
    internal static readonly IBrush Muted = new SolidColorBrush(Color.Parse("#6E6E73"));
    internal static readonly IBrush Line = new SolidColorBrush(Color.Parse("#D8D8DC"));
    internal static readonly IBrush Canvas = new SolidColorBrush(Color.Parse("#F3F3F5"));
    /// <summary>
    /// The dark background used behind the broadcast screen.
    /// </summary>
    internal static readonly IBrush Screen = new SolidColorBrush(Color.Parse("#1C1C1E"));

    /// <summary>
    /// The tool tip and the accessible name.
    /// </summary>
    internal static void Describe(Control control, string text)
    {
        ToolTip.SetTip(control, text);
        // The same text serves as the name that screen readers announce.
        AutomationProperties.SetName(control, text);
    }

    /// <summary>
    /// A stroked icon of a 20-unit path.
    /// </summary>
    internal static Path Icon(string pathData) => new()
    {
        Data = Geometry.Parse(pathData), Stroke = Muted, StrokeThickness = 1.6,
        StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
        Width = 18, Height = 18, Stretch = Stretch.Uniform
    };

    internal static Button Tool(string description, string pathData)
    {
        // The icon is scaled to 18 by 18 by Uniform stretch, whatever the size of its path data.
        var button = new Button { Content = Icon(pathData) };
        // The look comes from the "tool" style that Apply adds to the window.
        button.Classes.Add("tool");
        Describe(button, description);
        return button;
    }

    /// <summary>
    /// A header band with a line under it.
    /// </summary>
    internal static Border Below(Control control, IBrush background) => new()
    {
        Child = control, Background = background,
        BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 1)
    };

    /// <summary>
    /// A dialog's content in the window frame, which darkens while the window is active.
    /// </summary>
    internal static Border Frame(Window window, Control content)
    {
        var frame = new Border
        {
            Child = content, Background = Brushes.White,
            BorderBrush = Line, BorderThickness = new Thickness(1)
        };
        // Handlers stay attached for the window's lifetime; each activation sets a new grey brush.
        window.Activated += (_, _) => frame.BorderBrush = new SolidColorBrush(Color.Parse("#808080"));
        // Back to the shared light Line colour when the window loses focus.
        window.Deactivated += (_, _) => frame.BorderBrush = Line;
        return frame;
    }

    /// <summary>
    /// The sender's name over the message.
    /// </summary>
    internal static StackPanel ChatLine(string name, string text) => new()
    {
        Spacing = 2,
        Children =
        {
            new TextBlock { Text = name, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Muted, IsVisible = name.Length > 0 },
            ChatMessageText.Create(text)
        }
    };

    /// <summary>
    /// Call once per window before tool, selected or quiet buttons are shown there, since the
    /// classes do nothing without these styles.
    /// </summary>
    internal static void Apply(Window window)
    {
        window.Background = Brushes.White;
        window.Foreground = Ink;
        window.Styles.Add(new Style(s => s.OfType<Button>().Class("tool"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.WidthProperty, 34.0),
                new Setter(Layoutable.HeightProperty, 34.0)
            }
        });
        // Added after the "tool" style, so a selected tool button takes this Canvas background
        // over the transparent one.
        window.Styles.Add(new Style(s => s.OfType<Button>().Class("selected"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, Canvas) }
        });
        // A white bordered button in the Ink colour, for actions that should not stand out.
        window.Styles.Add(new Style(s => s.OfType<Button>().Class("quiet"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.White),
                new Setter(TemplatedControl.BorderBrushProperty, Line),
                new Setter(TemplatedControl.ForegroundProperty, Ink)
            }
        });
    }
}
