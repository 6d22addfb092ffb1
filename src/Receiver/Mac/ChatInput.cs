/*
 * A TextBox that asks for submission when Enter is pressed or a send button is clicked, but holds
 * back while an input method still has uncommitted composition text. CreateComposer puts this box
 * and the button side by side in a grid. Both routes end in RequestSubmit, which raises
 * SubmitRequested only when the box is enabled and the template's text presenter shows no preedit
 * text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace LansaLin.Receiver.Mac;

internal sealed class ChatInput : TextBox
{
    private TextPresenter? presenter;
    /// <summary>
    /// Makes the stock TextBox styles and template apply to this subclass, so the
    /// PART_TextPresenter lookup below can find its part.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(TextBox);
    public event Action? SubmitRequested;

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        // Until the template is applied, presenter stays null, and neither Enter nor the button
        // submits anything.
        presenter = e.NameScope.Find<TextPresenter>("PART_TextPresenter");
    }

    internal Control CreateComposer()
    {
        var send = new Button
        {
            Content = "전송",
            MinWidth = 56,
            Height = 36,
            Padding = new Thickness(8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        send.Classes.Add("quiet");
        MacAppearance.Describe(send, "메시지 전송");
        // The button's enabled state follows this box, so disabling the box also disables sending.
        send.Bind(InputElement.IsEnabledProperty,
            new Avalonia.Data.Binding(nameof(IsEnabled)) { Source = this });
        send.Click += (_, _) => RequestSubmit();
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 6
        };
        // The grid becomes this box's parent, so the returned grid is what should be placed in the
        // layout.
        grid.Children.Add(this);
        Grid.SetColumn(send, 1);
        grid.Children.Add(send);
        return grid;
    }

    private void RequestSubmit()
    {
        if (IsEnabled && presenter is not null && string.IsNullOrEmpty(presenter.PreeditText))
            SubmitRequested?.Invoke();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // During IME composition, Enter falls through to the base handler so the input method can
        // commit its text instead of sending.
        if (e.Key == Key.Enter && !e.Handled && presenter is not null
            && string.IsNullOrEmpty(presenter.PreeditText))
        {
            // Marked handled and returned early, so the base TextBox never sees this Enter.
            e.Handled = true;
            RequestSubmit();
            return;
        }
        base.OnKeyDown(e);
    }
}
