/*
 * Runs one live lecture window in either a teacher (broadcasting) or student (receiving) role,
 * chosen by the launch string passed to JoinAsync. Session, capture and audio callbacks never
 * touch controls. They drop the newest frame, status, state snapshot or whiteboard flag into
 * single fields with Interlocked or Volatile, or queue chat into a bounded buffer. A 125 ms UI
 * timer (Refresh) drains these slots. A teacher broadcast runs on a thread-pool task that
 * composites ink over a cropped screen region or a blank board, offers frames to the session and
 * republishes them as previews through the same frame slot, while a version counter discards UI
 * posts from older runs. OnClosing defers the close until pending tasks finish and audio and
 * sessions are disposed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LansaLin.Broadcast.Media;
using LansaLin.Broadcast.Transport;
using LansaLin.Receiver;
using LansaLin.Receiver.Mac;
using System.Net;
using System.Runtime.InteropServices;

namespace LansaLin.Ubuntu;

/// <summary>
/// Starts in the student layout with the teacher toolbar hidden, and ArrangeWorkspace switches the
/// whole layout once JoinCoreAsync makes teacherTools visible.
/// </summary>
internal sealed class LectureWindow : Window
{
    private readonly TextBlock chatHeading;
    private readonly Border announcement;
    private readonly StackPanel chatActions;
    /// <summary>
    /// A queued chat entry whose text is this prefix plus a sender key, with sender 0 and an empty
    /// name, stands for removing that sender's public lines. Refresh handles such entries through
    /// RemoveSender instead of adding a chat line.
    /// </summary>
    private const string RemoveChatPrefix = "@participant-chat-remove:";
    private readonly ReceiverSurface surface;
    private readonly InkLayer ink;
    private readonly InkInput inkInput;
    private readonly TextBlock status;
    private readonly TextBlock notice;
    private readonly TextBlock role;
    private readonly ChatInput input;
    private readonly StackPanel messages;
    private readonly ScrollViewer chatScroll;
    private readonly Grid body;
    private readonly Border chatPanel;
    private readonly Grid picture;
    private readonly WrapPanel teacherTools;
    private readonly WrapPanel rosterActions;
    private readonly Border settingsPanel;
    private readonly WrapPanel audioTools;
    private readonly ComboBox source;
    private readonly ComboBox people;
    private readonly CheckBox microphone;
    private readonly CheckBox speaker;
    private readonly CheckBox pcSound;
    private readonly Button broadcast;
    private readonly Button voice;
    private readonly ToggleButton pen;
    private readonly ToggleButton erase;
    /// <summary>
    /// Last drawing tool picked from the pen menu. Both toggle handlers fall back to it whenever
    /// the eraser is turned off.
    /// </summary>
    private InkTool selectedInkTool;
    /// <summary>
    /// At 125 ms this ticks about eight times a second, matching the broadcast loop. OnClosing
    /// stops it before any disposal so Refresh never runs against disposed sessions.
    /// </summary>
    private readonly DispatcherTimer pump = new() { Interval = TimeSpan.FromMilliseconds(125) };
    // Network and Avalonia callbacks enqueue here; the UI timer drains only
    // the capacity it can display, preventing an attacker-owned chat flood from
    // posting unbounded work back to the UI thread.
    private readonly PublicChatBuffer inbox = new(PublicChatBuffer.HistoryLimit, PublicChatBuffer.Capacity);
    /// <summary>
    /// Root cancellation for the window. The teacher connect uses it directly and every broadcast
    /// token is linked to it, so cancelling it in OnClosing stops both.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// JoinCoreAsync sets at most one of these two. Refresh, SendChatAsync and UpdateMicrophone
    /// test teacher first.
    /// </summary>
    private BroadcastSession? teacher;
    private ReceiverSession? student;
    /// <summary>
    /// Created in either role branch. In the student role ObserveStudentAsync disposes it when
    /// reception ends, and OnClosing disposes it again on close.
    /// </summary>
    private LinuxAudio? audio;
    /// <summary>
    /// Linked source for the current broadcast. It is replaced, and the old one disposed, only when
    /// a new broadcast starts after the previous task has completed.
    /// </summary>
    private CancellationTokenSource? captureLifetime;
    /// <summary>
    /// Both tasks start completed so OnClosing can await them unconditionally.
    /// captureTask.IsCompleted decides whether the broadcast button starts or stops a run.
    /// </summary>
    private Task joinTask = Task.CompletedTask;
    private Task captureTask = Task.CompletedTask;
    // The native display adapter runs off the UI thread, while Avalonia remains
    // the sole owner of bitmaps, brushes, and the application render device.
    private ScreenFrame? latestFrame;
    /// <summary>
    /// Written by the student session's Changed callback. Refresh falls back to
    /// student.State.Snapshot while no snapshot has arrived yet.
    /// </summary>
    private LectureSnapshot? latestState;
    /// <summary>
    /// Single-slot status. Only the last SetStatus before a tick is displayed: two calls within the
    /// same 125 ms show only the second.
    /// </summary>
    private string? latestStatus;
    /// <summary>
    /// An int so Interlocked.Exchange can set and clear it. A value of 1 means the whiteboard
    /// changed and the surface must repaint on the next tick.
    /// </summary>
    private int boardDirty;
    /// <summary>
    /// Revision of the last room snapshot applied, -1 before any. Refresh passes it to ReadSnapshot
    /// and treats a null result as nothing to update.
    /// </summary>
    private int teacherRevision = -1;
    /// <summary>
    /// Set once so any later launch string is ignored by JoinAsync.
    /// </summary>
    private bool admitted;
    /// <summary>
    /// Set at the start of OnClosing. Every callback posted to the UI thread checks it before
    /// touching controls.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Lets the second Close issued by OnClosing pass through to the base implementation.
    /// </summary>
    private bool cleanupComplete;
    /// <summary>
    /// True while a chat send is awaited. It blocks re-entry, and Refresh keeps the input disabled
    /// while it is set.
    /// </summary>
    private bool sending;
    /// <summary>
    /// Guards ToggleBroadcastAsync against re-entry while a stop is being awaited.
    /// </summary>
    private bool broadcastChanging;
    // Cancellation is observed while the selector is open, however repeated
    // selections are also invalidated explicitly by the UI-thread version.
    private long captureVersion;
    private MenuFlyout? drawingMenu, eraserMenu;
    private Flyout? drawingColorPicker;
    /// <summary>
    /// Tool row under the picture for the student view: speaker mute, output volume and the fit
    /// toggle. ArrangeWorkspace hides it while teaching.
    /// </summary>
    private readonly Grid screenTools = new()
    {
        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        Margin = new Thickness(1, 7, 1, 0)
    };
    /// <summary>
    /// Bottom strip holding audioTools. Refresh shows it to a student only while a voice invitation
    /// is pending or accepted.
    /// </summary>
    private readonly Border voiceStrip = new()
    {
        IsVisible = false,
        Background = Brushes.White,
        BorderBrush = MacAppearance.Line, BorderThickness = new Thickness(0, 1, 0, 0),
        Padding = new Thickness(20, 7)
    };
    private readonly TextBlock connectedCount = TeacherAppearance.Caption("");
    private Button? speakerButton;
    /// <summary>
    /// Drives both column widths in ArrangeWorkspace and the chat panel's visibility.
    /// </summary>
    private bool chatExpanded = true;
    private Button? chatToggle;
    private Button? settingsToggle;
    private readonly TextBlock brand = new()
    {
        Text = "LansaLin", FontSize = 21, FontWeight = FontWeight.Bold,
        Foreground = MacAppearance.Ink, VerticalAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// Empty hosts placed in the teacher settings panel. UpdateRoleSettings moves the microphone
    /// and PC-sound checkboxes into them the first time the teaching layout is arranged.
    /// </summary>
    private readonly Border microphoneSlot = new(), speakerSlot = new();
    /// <summary>
    /// Both sliders span 0 to 100. ApplyAudioLevels rounds their values into the audio send and
    /// output levels.
    /// </summary>
    private readonly Slider sendVolume = new() { Minimum = 0, Maximum = 100, Value = 100, Height = 42 };
    private readonly Slider outputVolume = new()
    {
        Minimum = 0, Maximum = 100, Value = 100,
        Width = 80, VerticalAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// At most one participants window exists. ShowParticipants reactivates it, and its Closed
    /// handler clears this field.
    /// </summary>
    private Window? participantsWindow;

    /// <summary>
    /// Builds a four-row panel: title bar with heading and actions, announcement box, message list
    /// with an empty-state overlay, and composer. The scroll viewer comes back through the out
    /// parameter so Refresh can test the scroll position and scroll to the end. It reparents fields
    /// created in the constructor, so it must run after they exist.
    /// </summary>
    private Border BuildMacChat(out ScrollViewer scroll)
    {
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto") };
        var title = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(16, 11, 12, 10)
        };
        title.Children.Add(chatHeading);
        Grid.SetColumn(chatActions, 1);
        title.Children.Add(chatActions);
        root.Children.Add(MacAppearance.Below(title, Brushes.White));

        notice.Foreground = MacAppearance.Ink;
        notice.FontSize = 12;
        notice.Margin = new Thickness(12, 9);
        announcement.Child = notice;
        Grid.SetRow(announcement, 1);
        root.Children.Add(announcement);

        messages.Margin = new Thickness(16, 12);
        messages.Spacing = 12;
        scroll = new ScrollViewer { Content = messages };
        var empty = new TextBlock
        {
            Text = "아직 채팅이 없습니다.",
            Foreground = MacAppearance.Muted,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The placeholder shares the list's grid cell. It hides as soon as a line is added and
        // reappears when removals or trimming empty the list.
        messages.Children.CollectionChanged += (_, _) =>
            empty.IsVisible = messages.Children.Count == 0;
        var list = new Grid();
        list.Children.Add(scroll);
        list.Children.Add(empty);
        Grid.SetRow(list, 2);
        root.Children.Add(list);

        input.Classes.Add("composer");
        MacAppearance.Describe(input, "공개 채팅 메시지");
        var hint = new TextBlock
        {
            Text = "Enter 또는 전송 버튼으로 보내기",
            FontSize = 10,
            Foreground = MacAppearance.Muted,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 4, 3, 0)
        };
        var composer = new StackPanel { Margin = new Thickness(14, 9) };
        composer.Children.Add(input.CreateComposer());
        composer.Children.Add(hint);
        Grid.SetRow(composer, 3);
        root.Children.Add(composer);

        // No border thickness is set here because ArrangeWorkspace picks the edge that faces the
        // picture for each layout.
        return new Border
        {
            Child = root,
            Background = Brushes.White,
            BorderBrush = MacAppearance.Line
        };
    }

    /// <summary>
    /// Order matters. The fields are created first because the Build methods reparent them.
    /// BuildMacHeader must run before ArrangeWorkspace because the latter dereferences
    /// settingsToggle. The toolbar inserts add up as follows: the initial five tools become pen,
    /// erase, undo, clear, pin, broadcast after the header, then pen, erase, undo, clear,
    /// participants, pin, broadcast after the settings panel.
    /// </summary>
    internal LectureWindow()
    {
        chatHeading = new TextBlock
        {
            Text = "채팅",
            FontSize = 17,
            FontWeight = FontWeight.SemiBold,
            Foreground = MacAppearance.Ink,
            VerticalAlignment = VerticalAlignment.Center
        };
        announcement = new Border
        {
            Background = MacAppearance.Canvas,
            IsVisible = false,
            Margin = new Thickness(14, 12, 14, 0)
        };
        chatActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        surface = new ReceiverSurface();
        ink = new InkLayer();
        status = new TextBlock
        {
            Text = "웹사이트의 강의 입장 버튼으로 시작해 주세요.",
            TextWrapping = TextWrapping.Wrap
        };
        notice = new TextBlock { TextWrapping = TextWrapping.Wrap, IsVisible = false };
        role = new TextBlock { Text = "LansaLin 2027 · Ubuntu", VerticalAlignment = VerticalAlignment.Center };
        input = new ChatInput
        {
            MaxLength = 4000, Height = 36,
            Watermark = "메시지를 입력하세요…",
            IsEnabled = false, VerticalContentAlignment = VerticalAlignment.Center
        };
        messages = new StackPanel { Spacing = 7 };
        body = new Grid();
        teacherTools = new WrapPanel { ItemSpacing = 6, LineSpacing = 6, IsVisible = false };
        rosterActions = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
        settingsPanel = new Border { IsVisible = false };
        audioTools = new WrapPanel { ItemSpacing = 12, LineSpacing = 5 };
        source = new ComboBox
        {
            ItemsSource = new[] { "영역 전송", "칠판" },
            SelectedIndex = 0,
            Width = 110
        };
        people = new ComboBox { Width = 140, PlaceholderText = "참여자 선택" };
        // Each participant is rendered against the current caster list, read from the room
        // snapshot with revision -1. The list is empty when no teacher session exists.
        people.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<TeacherParticipant>((participant, _) =>
            TeacherAppearance.Person(participant, teacher?.Room.ReadSnapshot(-1)?.Casters ?? []));
        microphone = new CheckBox { Content = "마이크", IsEnabled = false };
        speaker = new CheckBox { Content = "소리 듣기", IsChecked = true };
        pcSound = new CheckBox { Content = "PC 소리", IsEnabled = false };

        // ToString(3) keeps three version fields, for example 1.4.2 out of 1.4.2.0. The
        // conditional access leaves the version out when the assembly has none.
        Title = $"LansaLin 2027 · Ubuntu {typeof(LectureWindow).Assembly.GetName().Version?.ToString(3)}";
        Width = 1040;
        Height = 720;
        MinWidth = 700;
        MinHeight = 540;
        FontSize = Ui.FontSize;
        Ui.Apply(this);
        Background = Brushes.White;
        inkInput = new InkInput { Layer = ink };
        // The ink input sits in the same cell as the surface, so strokes overlay the displayed
        // frame.
        picture = new Grid { Children = { surface, inkInput } };
        broadcast = Ui.Button("방송 시작", () => _ = ToggleBroadcastAsync());
        voice = Ui.Button("음성 참여 수락", () => _ = ChangeVoiceAsync());
        voice.IsVisible = false;
        // A DrawingMenuButton, so a click opens the tool menu instead of flipping IsChecked.
        pen = new DrawingMenuButton
        {
            Content = MacAppearance.Icon("M3,16 L4,12 L13,3 Q14,2 15,3 L17,5 Q18,6 17,7 L8,16 L3,17 Z M11,5 L15,9")
        };
        erase = new ToggleButton
        {
            Content = MacAppearance.Icon("M7,16 L2,11 L11,2 L18,9 L11,16 Z M7,6 L14,13 M10,16 H18")
        };
        pen.Classes.Add("tool");
        erase.Classes.Add("tool");
        MacAppearance.Describe(pen, "그리기 도구");
        MacAppearance.Describe(erase, "지우개");
        // Pen and eraser are mutually exclusive. Checking one unchecks the other, which fires that
        // handler too, and both recompute the same ink input state, so the final state is the same
        // whichever fires last. Drawing stays on while either is checked.
        pen.IsCheckedChanged += (_, _) =>
        {
            if (pen.IsChecked.GetValueOrDefault()) erase.IsChecked = false;
            inkInput.Drawing = pen.IsChecked.GetValueOrDefault() || erase.IsChecked.GetValueOrDefault();
            inkInput.Erasing = erase.IsChecked.GetValueOrDefault();
            inkInput.Tool = erase.IsChecked.GetValueOrDefault() ? InkTool.Eraser : selectedInkTool;
            TeacherAppearance.SetIconActive(pen, pen.IsChecked.GetValueOrDefault());
        };
        erase.IsCheckedChanged += (_, _) =>
        {
            if (erase.IsChecked.GetValueOrDefault()) pen.IsChecked = false;
            inkInput.Drawing = pen.IsChecked.GetValueOrDefault() || erase.IsChecked.GetValueOrDefault();
            inkInput.Erasing = erase.IsChecked.GetValueOrDefault();
            inkInput.Tool = erase.IsChecked.GetValueOrDefault() ? InkTool.Eraser : selectedInkTool;
            TeacherAppearance.SetIconActive(erase, erase.IsChecked.GetValueOrDefault());
        };
        BuildDrawingMenus();
        var clear = MacAppearance.Tool("판서 모두 지우기",
            "M3,5 H17 M7,5 V2 H13 V5 M5,5 L6,18 H14 L15,5 M9,8 V15 M11,8 V15");
        // Clearing calls BeginAction first, as text insertion does, while undo calls Undo
        // directly.
        clear.Click += (_, _) =>
        {
            ink.BeginAction();
            ink.Clear();
        };
        var undo = MacAppearance.Tool("판서 되돌리기", "M7,5 L2,10 L7,15 M3,10 H12 Q18,10 18,16");
        undo.Click += (_, _) => ink.Undo();
        // The returned task is discarded. The modal dialog it opens handles its own errors.
        inkInput.TextRequested += point => _ = InsertDrawingTextAsync(point);
        var invite = Ui.Button("발언 초대", () => _ = ManageVoiceAsync(ParticipantAction.Invite));
        var revoke = Ui.Button("발언 종료", () => _ = ManageVoiceAsync(ParticipantAction.Revoke));
        // Both stay disabled until the people list holds a selected participant. Refresh can clear
        // the selection and disable them again.
        invite.IsEnabled = revoke.IsEnabled = false;
        people.SelectionChanged += (_, _) =>
            invite.IsEnabled = revoke.IsEnabled = people.SelectedItem is TeacherParticipant;
        foreach (var control in new Control[] { pen, erase, undo, clear, broadcast })
            teacherTools.Children.Add(control);
        foreach (var control in new Control[] { invite, revoke })
        {
            control.Classes.Add("teacher-action");
            rosterActions.Children.Add(control);
        }
        broadcast.Classes.Add("teacher-primary");
        broadcast.Classes.Add("broadcast-control");
        broadcast.MinWidth = 112;
        foreach (var control in new Control[] { microphone, voice })
            audioTools.Children.Add(control);
        var header = BuildMacHeader();
        chatPanel = BuildMacChat(out chatScroll);
        BuildMacSettings();
        BuildMacScreenTools();
        // All three panels are always children of body. ArrangeWorkspace only moves them between
        // cells and sets the widths.
        body.Children.Add(picture);
        body.Children.Add(chatPanel);
        body.Children.Add(settingsPanel);
        // The header docks on top. The footer docks at the bottom, and the voice strip, docked at
        // the bottom after it, sits just above the footer. The body is added last and fills the
        // rest.
        var layout = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        var footer = BuildMacFooter();
        DockPanel.SetDock(footer, Dock.Bottom);
        DockPanel.SetDock(voiceStrip, Dock.Bottom);
        layout.Children.Add(header);
        layout.Children.Add(footer);
        layout.Children.Add(voiceStrip);
        layout.Children.Add(body);
        var frame = new Border
        {
            BorderBrush = Ui.Line,
            BorderThickness = new Thickness(1),
            Child = layout
        };
        Content = frame;
        Activated += (_, _) => frame.BorderBrush = new SolidColorBrush(Color.Parse("#808080"));
        Deactivated += (_, _) => frame.BorderBrush = Ui.Line;
        // The narrow layout depends on Width, so every resize rearranges the grid.
        SizeChanged += (_, _) => ArrangeWorkspace();
        input.SubmitRequested += async () => await SendChatAsync();
        microphone.IsCheckedChanged += (_, _) => UpdateMicrophone();
        pcSound.IsCheckedChanged += (_, _) => UpdateMicrophone();
        // Mute is the inverse of the checkbox. Before audio exists only the icon changes, and
        // JoinCoreAsync applies the checkbox when it creates the device.
        speaker.IsCheckedChanged += (_, _) =>
        {
            if (audio != null) audio.Muted = !speaker.IsChecked.GetValueOrDefault();
            UpdateSpeakerIcon();
        };
        pump.Tick += (_, _) => Refresh();
        pump.Start();
        // Called once here so the initial student layout is in place before any join.
        ArrangeWorkspace();
    }

    /// <summary>
    /// Derives the whole layout from two facts: teaching (the teacher toolbar is visible) and the
    /// window width. Teaching with chat and settings open gives columns 340,*,252 with chat,
    /// picture and settings left to right. A student at width 1040 gets *,304 with chat on the
    /// right. A student at width 800 is narrow and gets one column, with the chat in a 220-pixel
    /// second row when expanded.
    /// </summary>
    private void ArrangeWorkspace()
    {
        var teaching = teacherTools.IsVisible;
        // The teacher layout is never narrow. JoinCoreAsync also raises MinWidth to 900 for the
        // teacher.
        var narrow = !teaching && Width < 850;
        UpdateRoleSettings(teaching);
        brand.FontSize = teaching ? 16 : 21;
        screenTools.IsVisible = !teaching;
        inkInput.IsVisible = teaching;
        // settingsToggle is assigned by BuildMacHeader, which the constructor runs before the
        // first call here.
        TeacherAppearance.SetIconActive(settingsToggle!, teaching && settingsPanel.IsVisible);
        var chatWidth = chatExpanded ? "340" : "0";
        var settingsWidth = settingsPanel.IsVisible ? "252" : "0";
        body.ColumnDefinitions = new ColumnDefinitions(teaching
            ? chatWidth + ",*," + settingsWidth
            : narrow ? "*" : chatExpanded ? "*,304" : "*,0");
        body.RowDefinitions = new RowDefinitions(narrow && chatExpanded ? "*,220" : "*");
        Grid.SetColumn(picture, teaching ? 1 : 0);
        Grid.SetRow(picture, 0);
        // In the student layout the settings panel shares cell 0 but stays hidden, because
        // UpdateRoleSettings forces it invisible.
        Grid.SetColumn(settingsPanel, teaching ? 2 : 0);
        Grid.SetRow(settingsPanel, 0);
        Grid.SetColumn(chatPanel, teaching || narrow ? 0 : 1);
        Grid.SetRow(chatPanel, narrow && chatExpanded ? 1 : 0);
        chatPanel.IsVisible = chatExpanded;
        chatPanel.BorderThickness = teaching
            ? new Thickness(0, 0, 1, 0)
            : narrow ? new Thickness(0, 1, 0, 0) : new Thickness(1, 0, 0, 0);
        chatPanel.Background = teaching ? TeacherAppearance.Paper : Brushes.White;
        chatHeading.FontSize = teaching ? 14 : 17;
        picture.Margin = new Thickness(20, 16, 20, 12);
    }

    /// <summary>
    /// Only the first launch is accepted. Later calls, and calls made while closing, get a
    /// completed task. The running task is stored so OnClosing can await it.
    /// </summary>
    internal Task JoinAsync(string launch)
    {
        if (admitted || closing) return Task.CompletedTask;
        admitted = true;
        return joinTask = JoinCoreAsync(launch);
    }

    private async Task JoinCoreAsync(string launch)
    {
        // Keep initialization failures inside the workstation window, rather
        // than exposing a secret-bearing launch URL through a fatal dialog.
        SetStatus("강의에 연결하고 있습니다.");
        // The teacher branch awaits the connection before changing any role UI. The student branch
        // wires every callback before RunAsync starts, so no early event is missed.
        try
        {
            if (BroadcastSession.IsTeacherLaunch(launch))
            {
                teacher = await BroadcastSession.ConnectAsync(launch, lifetime.Token);
                // If the window began closing during the connect, wiring stops here. The teacher
                // field is already set, so OnClosing still disposes it.
                if (closing) return;
                role.Text = "강사";
                teacherTools.IsVisible = true;
                settingsPanel.IsVisible = true;
                Width = 1280;
                Height = 820;
                MinWidth = 900;
                MinHeight = 620;
                // Chat is enabled from the teacher's own room entry and stays off if that entry is
                // not found.
                input.IsEnabled = teacher.Room.Find(teacher.Room.Self)?.CanChat ?? false;
                audio = new LinuxAudio(SetStatus);
                teacher.IncomingAudio += audio.Mixer.Add;
                teacher.IncomingCasterReset += audio.Mixer.ClearCaster;
                _ = ObserveTeacherAsync(teacher);
                SetStatus("연결되었습니다. 화면 공유 또는 칠판을 선택해 방송을 시작하세요.");
            }
            else
            {
                var request = JoinRequest.Parse(launch);
                role.Text = "학생";
                student = new ReceiverSession();
                surface.Board = student.Whiteboard;
                // Each new frame replaces the slot, so frames arriving between ticks are dropped
                // and only the newest is drawn.
                student.Screen.FrameReady += frame => Interlocked.Exchange(ref latestFrame, frame);
                student.Whiteboard.Changed += () => Interlocked.Exchange(ref boardDirty, 1);
                student.Status += SetStatus;
                // The local copy lets the posted close check that the session that ended is still
                // the current one.
                var currentStudent = student;
                student.LectureClosed += () => Dispatcher.UIThread.Post(() =>
                {
                    if (!closing && ReferenceEquals(student, currentStudent))
                        Close();
                });
                student.State.Message += QueueChat;
                // A removal is encoded as a chat entry carrying the prefix and the removed
                // sender's key.
                student.State.PublicChatRemoved += sender => QueueChat(new(
                    0, "", RemoveChatPrefix + sender, false, uint.MaxValue));
                // The native control thread publishes new values. The UI timer
                // consumes the latest complete snapshot.
                student.State.Changed += state => Volatile.Write(ref latestState, state);
                student.Voice.Changed += () =>
                {
                    // The microphone is cut at once on the callback thread when send rights are
                    // lost. Only the checkbox sync waits for the UI thread.
                    if (!student.Voice.Snapshot.CanSend) audio?.SetMicrophone(false);
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (!closing) UpdateMicrophone();
                    });
                };
                audio = new LinuxAudio(SetStatus);
                student.Audio.Samples += audio.Mixer.Add;
                student.Audio.CasterReset += audio.Mixer.ClearCaster;
                // Reception starts here. The observer receives the audio instance so it can shut
                // that device down when reception ends.
                _ = ObserveStudentAsync(student, student.RunAsync(request), audio);
            }
            // Applies the current speaker checkbox and slider values to the freshly created
            // device, since their handlers ran before audio existed.
            if (audio != null)
            {
                audio.Muted = !speaker.IsChecked.GetValueOrDefault();
                ApplyAudioLevels();
            }
        }
        catch (OperationCanceledException) { SetStatus("접속이 취소됐습니다."); }
        catch { SetStatus("강의에 접속하지 못했습니다. 웹사이트에서 다시 입장해 주세요."); }
    }

    /// <summary>
    /// Waits for the room session off the UI thread, then reports the disconnect reason or a
    /// default message and turns the microphone off. The posted part runs only if the window is
    /// open and this session is still current. It cancels any broadcast, disables teacher input,
    /// clears mixed audio and queues an empty 0×0 frame to blank the display.
    /// </summary>
    private async Task ObserveTeacherAsync(BroadcastSession current)
    {
        await current.Completion.ConfigureAwait(false);
        SetStatus(current.DisconnectReason ?? "강의 연결이 종료됐습니다. 웹에서 다시 입장해 주세요.");
        audio?.SetMicrophone(false);
        Dispatcher.UIThread.Post(() =>
        {
            if (closing || !ReferenceEquals(teacher, current)) return;
            // End display ownership when the room session ends.
            captureLifetime?.Cancel();
            teacherTools.IsEnabled = input.IsEnabled = microphone.IsEnabled = pcSound.IsEnabled = false;
            audio?.Mixer.Clear();
            Interlocked.Exchange(ref latestFrame, new ScreenFrame(0, 0, Array.Empty<byte>()));
        });
    }

    /// <summary>
    /// The finally block runs whether reception completes or throws. It turns the microphone off
    /// and disposes the audio it was given, then disables chat, microphone and the voice strip and
    /// closes the participants window, provided this session is still current and the window is
    /// open.
    /// </summary>
    private async Task ObserveStudentAsync(ReceiverSession current, Task reception, LinuxAudio? ownedAudio)
    {
        try { await reception.ConfigureAwait(false); }
        finally
        {
            if (ownedAudio != null)
            {
                ownedAudio.SetMicrophone(false);
                try { await ownedAudio.DisposeAsync().ConfigureAwait(false); }
                catch { SetStatus("음성 장치를 종료하는 중 오류가 발생했습니다. 앱을 닫아 주세요."); }
            }
            Dispatcher.UIThread.Post(() =>
            {
                if (closing || !ReferenceEquals(student, current)) return;
                input.IsEnabled = microphone.IsEnabled = false;
                voiceStrip.IsVisible = false;
                participantsWindow?.Close();
            });
        }
    }

    /// <summary>
    /// Callable from any thread because only the buffer is touched. Refresh does the UI work later.
    /// </summary>
    private void QueueChat(ChatMessage message) => inbox.Add(message);

    /// <summary>
    /// Runs on every timer tick on the UI thread. It applies the pending status, frame and
    /// whiteboard flag, then role-specific state, then at most 50 chat entries. A backlog of 120
    /// entries is shown over three ticks (50, 50, 20), about 375 ms.
    /// </summary>
    private void Refresh()
    {
        if (closing) return;
        if (Interlocked.Exchange(ref latestStatus, null) is { } value) status.Text = value;
        // A frame that fails to display only sets a status, which appears on the following tick.
        if (Interlocked.Exchange(ref latestFrame, null) is { } freshFrame)
        {
            try { surface.SetFrame(freshFrame); }
            catch { SetStatus("수신 화면을 표시하지 못했습니다. 웹에서 다시 입장해 주세요."); }
        }
        if (Interlocked.Exchange(ref boardDirty, 0) != 0) surface.InvalidateVisual();

        if (teacher != null)
        {
            var room = teacher.Room.ReadSnapshot(teacherRevision);
            if (room != null)
            {
                teacherRevision = room.Revision;
                // The selection is kept by key across the ItemsSource swap. If that participant
                // can no longer be invited, the selection becomes null and the invite and revoke
                // buttons disable.
                var selected = (people.SelectedItem as TeacherParticipant)?.Key;
                people.ItemsSource = room.Participants
                    .Where(p => p.CanInvite && p.Key != room.Self).ToArray();
                people.SelectedItem = room.Participants.FirstOrDefault(
                    p => p.Key == selected && p.CanInvite);
                // Chat needs no send in progress, chat rights for the teacher's own entry, and a
                // room session that has not completed.
                input.IsEnabled = !sending && teacher.Room.Find(room.Self)?.CanChat == true
                    && !teacher.Completion.IsCompleted;
                connectedCount.Text = $"참여자 {room.Participants.Length}명";
                PresentNotice(room.Notice);
            }
            // Only removals and messages without a recipient reach the public chat list. Messages
            // with a recipient are dropped here.
            foreach (var update in teacher.Room.DrainMessages())
            {
                if (update.RemovePublic)
                    QueueChat(new(0, "", RemoveChatPrefix + update.Sender, false, uint.MaxValue));
                else if (update.Recipient == null)
                    QueueChat(new(update.Sender, update.Name, update.Text, false, uint.MaxValue));
            }
        }
        else if (student != null)
        {
            var snapshot = Volatile.Read(ref latestState) ?? student.State.Snapshot;
            input.IsEnabled = snapshot.CanChat && !sending;
            PresentNotice(snapshot.Notice);
            var voiceSnapshot = student.Voice.Snapshot;
            // The voice button and strip appear while invited or accepted. The label shows the
            // accept text only while an invitation is pending.
            voice.IsVisible = voiceSnapshot.Invited || voiceSnapshot.Accepted;
            voiceStrip.IsVisible = voiceSnapshot.Invited || voiceSnapshot.Accepted;
            voice.Content = voiceSnapshot.Invited ? "음성 참여 수락" : "음성 참여 종료";
            microphone.IsEnabled = voiceSnapshot.CanSend;
            // While the state is not ready, any mixed audio is cleared on every tick.
            if (!snapshot.Ready) audio?.Mixer.Clear();
        }

        // Measured before new lines are added, with 24 px of slack. For an extent of 1000 and a
        // viewport of 400, an offset of 580 counts as near the bottom (580 ≥ 576), so the view
        // follows new lines. A reader scrolled further up is left in place.
        var nearBottom = chatScroll.Offset.Y >= chatScroll.Extent.Height - chatScroll.Viewport.Height - 24;
        var changedChat = false;
        foreach (var update in inbox.Take(50))
        {
            if (update.RemoveSender is { } removedSender)
            {
                RemoveMessages(removedSender);
                continue;
            }
            var message = update.Message!;
            var line = MacAppearance.ChatLine(message.Name, message.Text);
            line.Tag = message.Sender;
            messages.Children.Add(line);
            while (messages.Children.Count > PublicChatBuffer.HistoryLimit) messages.Children.RemoveAt(0);
            changedChat = true;
        }
        if (changedChat && nearBottom) chatScroll.ScrollToEnd();
    }

    /// <summary>
    /// Lines carry their sender key in Tag, set in Refresh. Matches are copied to an array first
    /// because the children collection is modified while removing them.
    /// </summary>
    private void RemoveMessages(uint key)
    {
        foreach (var child in messages.Children.Where(
            c => c.Tag is uint sender && sender == key).ToArray())
            messages.Children.Remove(child);
    }

    /// <summary>
    /// Notice text is HTML-decoded for display. Visibility follows the raw value, so a
    /// whitespace-only notice hides the announcement box.
    /// </summary>
    private void PresentNotice(string value)
    {
        notice.Text = WebUtility.HtmlDecode(value);
        notice.IsVisible = !string.IsNullOrWhiteSpace(value);
        announcement.IsVisible = notice.IsVisible;
    }

    /// <summary>
    /// The guards reject re-entry, closing, disabled input and blank text. The teacher sends the
    /// raw text, while the student HTML-encodes it first. The input stays disabled for the whole
    /// await, and the finally block recomputes its state from the current role rules.
    /// </summary>
    private async Task SendChatAsync()
    {
        if (sending || closing || !input.IsEnabled || string.IsNullOrWhiteSpace(input.Text)) return;
        var text = input.Text;
        // Leading spaces are ignored, so "  //x" is rejected too, with a status message instead of
        // a send.
        if (text.TrimStart().StartsWith("//", StringComparison.Ordinal))
        {
            SetStatus("일반 채팅 내용을 입력해 주세요.");
            return;
        }
        sending = true;
        input.IsEnabled = false; // Prevent duplicated submission race
        try
        {
            if (teacher != null) await teacher.SendChatAsync(text);
            else if (student != null && student.State.Snapshot.CanChat)
                await student.SendChatAsync(WebUtility.HtmlEncode(text));
            else return;
            // Clear only if the user did not revise the text while send ran.
            if (!closing && input.Text == text) input.Text = "";
        }
        catch { SetStatus("메시지를 보내지 못했습니다. 연결과 채팅 권한을 확인해 주세요."); }
        finally
        {
            sending = false;
            // Recomputes the same rules Refresh uses. For a teacher this means the session is
            // still running and the teacher's own entry can chat; for a student it means the
            // snapshot allows chat.
            if (!closing) input.IsEnabled = teacher is null
                ? student?.State.Snapshot.CanChat == true
                : !teacher.Completion.IsCompleted && teacher.Room.Find(teacher.Room.Self)?.CanChat == true;
        }
    }

    /// <summary>
    /// Exactly one of teacher and student is normally non-null. Both checkboxes are passed on every
    /// change.
    /// </summary>
    private void UpdateMicrophone() =>
        audio?.SetSources(microphone.IsChecked.GetValueOrDefault(),
            pcSound.IsChecked.GetValueOrDefault(), teacher, student);

    /// <summary>
    /// Accepts a pending invitation for its generation and then checks the microphone. In any other
    /// state it unchecks the microphone before asking to stop, so the microphone goes off before
    /// the request is sent. The button is disabled while the request runs.
    /// </summary>
    private async Task ChangeVoiceAsync()
    {
        if (student == null || closing) return;
        voice.IsEnabled = false;
        try
        {
            var snapshot = student.Voice.Snapshot;
            // Acceptance is the user's explicit consent to become audible.
            // Leaving the room always turns the microphone off.
            if (snapshot.Invited)
            {
                await student.AcceptVoiceAsync(snapshot.Generation);
                microphone.IsChecked = true;
            }
            else
            {
                microphone.IsChecked = false;
                await student.StopVoiceAsync();
            }
            UpdateMicrophone();
        }
        catch { SetStatus("음성 참여 요청을 처리하지 못했습니다."); }
        finally { voice.IsEnabled = !closing; }
    }

    /// <summary>
    /// Does nothing unless a teacher session exists and a participant is selected. Failures only
    /// set a status.
    /// </summary>
    private async Task ManageVoiceAsync(ParticipantAction action)
    {
        if (teacher == null || people.SelectedItem is not TeacherParticipant target || closing) return;
        try { await teacher.ManageParticipantAsync(target.Key, action); }
        catch { SetStatus("발언 권한 요청을 처리하지 못했습니다. 참여자를 다시 확인해 주세요."); }
    }

    /// <summary>
    /// Acts as a two-way switch. While a capture task runs, it turns the microphone off, cancels
    /// the run and awaits it. Otherwise it starts a new run with a fresh linked token and version.
    /// After starting, the button is re-enabled with a cancel label, so the teacher can abort while
    /// the region picker is still open.
    /// </summary>
    private async Task ToggleBroadcastAsync()
    {
        if (teacher == null || broadcastChanging || closing) return;
        broadcastChanging = true;
        broadcast.IsEnabled = false;
        try
        {
            if (!captureTask.IsCompleted)
            {
                audio?.SetMicrophone(false);
                // captureTask is only incomplete after a start, and every start assigns
                // captureLifetime.
                captureLifetime!.Cancel();
                await captureTask;
            }
            else
            {
                captureLifetime?.Dispose();
                captureLifetime = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                var cancellation = captureLifetime.Token;
                // Each start gets a new version. UI posts from an earlier run compare against it
                // and stop acting once it has moved on.
                var version = ++captureVersion;
                var whiteboard = source.SelectedIndex == 1;
                source.IsEnabled = false;
                broadcast.Content = "준비 취소";
                SetStatus(whiteboard
                    ? "칠판 방송을 준비하고 있습니다."
                    : "공유할 화면을 고른 뒤 전송할 영역을 지정해 주세요.");
                // Task.Run keeps native capture setup and frame reads off the UI thread.
                captureTask = Task.Run(() => BroadcastAsync(whiteboard, cancellation, version));
            }
        }
        finally
        {
            broadcastChanging = false;
            // Stays disabled while closing or once the room session has ended.
            broadcast.IsEnabled = !closing && !teacher.Completion.IsCompleted;
        }
    }

    /// <summary>
    /// Runs on the thread pool. It builds the source (a blank board, or a screen capture cropped to
    /// a region picked on the UI thread), primes the session with the first composited frame, then
    /// offers a frame every 125 ms until OfferScreen returns false or the token is cancelled. The
    /// finally block always releases the capture, mutes the microphone, stops sending if still
    /// active and posts the stopped state.
    /// </summary>
    private async Task BroadcastAsync(bool whiteboard, CancellationToken cancellation, long version)
    {
        LinuxScreen? capture = null;
        CaptureRegion? region = null;
        BgraFrame? blank = null;
        try
        {
            // The X11 selector lives only for the duration of this transmission.
            capture = whiteboard ? null : new LinuxScreen(cancellation);
            blank = whiteboard ? InkLayer.Blank() : null;
            if (capture != null)
            {
                var preview = capture.Read(cancellation);
                // The picker runs on the UI thread with the preview image. A null region means the
                // picker was dismissed, which is treated the same as a cancellation.
                region = await Dispatcher.UIThread.InvokeAsync(() =>
                    RegionPicker.SelectAsync(this, preview, cancellation));
                cancellation.ThrowIfCancellationRequested();
                if (region == null) throw new OperationCanceledException();
                // Called after the picker returns and before the first cropped read.
                capture.RestartFrameTimeout();
            }
            // The blank board is reused on every tick. Otherwise a fresh capture is read and
            // cropped each time, so the region must be set whenever blank is null.
            BgraFrame Source() => blank ?? region!.Crop(capture!.Read(cancellation));
            // Prime the first stream frame before starting the stream.
            var first = ink.Composite(Source());
            cancellation.ThrowIfCancellationRequested();
            await teacher!.StartAsync(first, cancellation);
            cancellation.ThrowIfCancellationRequested();
            // The UI switch to the live state is posted with this run's version and token, so a
            // run that was cancelled or replaced meanwhile leaves the button alone.
            Dispatcher.UIThread.Post(() => ShowBroadcastStarted(version, cancellation));
            SetStatus("방송 송출 중 · 1280×720 · 최대 8 fps");
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(125));
            var frame = first;
            // Each accepted frame is also published as a preview through the same slot the student
            // path uses, so the teacher's own surface mirrors the stream.
            while (teacher.OfferScreen(frame))
            {
                // The UI preview requires a .NET-owned array; reuse the frame's
                // own array when it starts at offset zero.
                var preview = MemoryMarshal.TryGetArray(frame.Pixels, out var privateImage)
                              && privateImage.Offset == 0
                    ? privateImage.Array!
                    : frame.Pixels.ToArray();
                Interlocked.Exchange(ref latestFrame, new ScreenFrame(
                    frame.Width, frame.Height, preview));
                // 125 ms gives at most 8 frames per second, the rate named in the status text. A
                // cancellation throws here and ends the loop.
                await timer.WaitForNextTickAsync(cancellation);
                frame = ink.Composite(Source());
            }
        }
        catch (OperationCanceledException) { SetStatus("방송 송출을 중지했습니다."); }
        catch (DllNotFoundException) { SetStatus("화면 공유 구성요소가 없습니다. Ubuntu 설치 안내를 확인해 주세요."); }
        catch { SetStatus("화면 공유를 시작하거나 유지하지 못했습니다. 권한과 설치 안내를 확인해 주세요."); }
        finally
        {
            capture?.Dispose();
            audio?.SetMicrophone(false);
            // Errors while stopping are swallowed so the stopped state is still posted.
            try { if (teacher.IsSending) await teacher.StopAsync(); }
            catch { }
            Dispatcher.UIThread.Post(() => ShowBroadcastStopped(version));
        }
    }

    /// <summary>
    /// Ignored when the window is closing, the version is stale or the run was cancelled. If run 3
    /// is cancelled during preparation and run 4 has started, run 3's late post changes nothing.
    /// </summary>
    private void ShowBroadcastStarted(long version, CancellationToken cancellation)
    {
        if (closing || captureVersion != version || cancellation.IsCancellationRequested) return;
        broadcast.Content = "방송 중지";
        broadcast.Classes.Set("broadcast-live", true);
        microphone.IsEnabled = pcSound.IsEnabled = true;
        UpdateMicrophone();
    }

    /// <summary>
    /// Restores the idle controls, blanks the surface and drops any preview still in the slot. A
    /// post from an older version is ignored so it cannot reset a newer live run.
    /// </summary>
    private void ShowBroadcastStopped(long version)
    {
        if (closing || captureVersion != version) return;
        broadcast.Content = "방송 시작";
        broadcast.Classes.Set("broadcast-live", false);
        source.IsEnabled = true;
        microphone.IsEnabled = pcSound.IsEnabled = false;
        surface.SetFrame(new ScreenFrame(0, 0, Array.Empty<byte>()));
        Interlocked.Exchange(ref latestFrame, null);
    }

    /// <summary>
    /// Callable from any thread. The text reaches the footer on the next timer tick.
    /// </summary>
    private void SetStatus(string value) => Interlocked.Exchange(ref latestStatus, value);

    /// <summary>
    /// The first close request is cancelled and cleanup runs asynchronously. When it finishes,
    /// Close is called again and cleanupComplete lets it through. Close requests arriving during
    /// cleanup are cancelled and return at once.
    /// </summary>
    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        if (cleanupComplete) { base.OnClosing(e); return; }
        e.Cancel = true;
        if (closing) return;
        closing = true;
        participantsWindow?.Close();
        IsEnabled = false;
        pump.Stop();
        lifetime.Cancel();
        captureLifetime?.Cancel();
        try
        {
            // Both tasks are awaited after cancellation, and their exceptions are ignored so
            // cleanup always proceeds.
            try { await joinTask; await captureTask; } catch { }
        }
        finally
        {
            // Native audio stops before the logical sessions close.
            try { if (audio != null) await audio.DisposeAsync(); } catch { }
            // Student and teacher sessions are disposed after audio and before the surface, each
            // in its own catch so one failure does not skip the rest.
            try { if (student != null) await student.DisposeAsync(); } catch { }
            try { if (teacher != null) await teacher.DisposeAsync(); } catch { }
            surface.Dispose();
            inbox.Clear();
            captureLifetime?.Dispose();
            lifetime.Dispose();
            cleanupComplete = true;
            // Second close, now passing through base.OnClosing because cleanupComplete is set.
            Close();
        }
    }

    /// <summary>
    /// Builds the pen menu (mode toggle, tool radios, colour picker entry, width radios) and the
    /// eraser size menu, and hooks the pen and eraser clicks that open them. It also adds window
    /// styles that square the corners of every menu presenter and of the colour flyout.
    /// </summary>
    private void BuildDrawingMenus()
    {
        Styles.Add(new Style(s => s.OfType<MenuFlyoutPresenter>())
        {
            Setters = { new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)) }
        });
        drawingMenu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        var interaction = new MenuItem
        {
            Header = "마우스 / 그리기 전환",
            ToggleType = MenuItemToggleType.CheckBox
        };
        // Flips between pointer and drawing mode while keeping the selected tool. It always turns
        // the eraser off.
        interaction.Click += (_, _) =>
        {
            var drawing = !inkInput.Drawing;
            erase.IsChecked = false;
            pen.IsChecked = drawing;
            inkInput.Drawing = drawing;
        };
        drawingMenu.Items.Add(interaction);
        string[] names = {
            "자유롭게 그리기", "직선 그리기", "화살표 그리기", "사각형 그리기", "타원 그리기",
            "채운 사각형 그리기", "채운 타원 그리기", "글자 입력"
        };
        // Each entry's position becomes its InkTool value through the cast, so this list's order
        // must follow the enum's order. The Tag is cast back when clicked and when the menu opens.
        var tools = names.Select((name, index) => new MenuItem
        {
            Header = name,
            Tag = (InkTool)index,
            ToggleType = MenuItemToggleType.Radio,
            GroupName = "InkTool"
        }).ToArray();
        foreach (var item in tools)
        {
            item.Click += (_, _) =>
            {
                selectedInkTool = (InkTool)item.Tag!;
                pen.IsChecked = true;
                erase.IsChecked = false;
                inkInput.Tool = selectedInkTool;
                inkInput.Erasing = false;
                inkInput.Drawing = true;
            };
            drawingMenu.Items.Add(item);
        }
        drawingMenu.Items.Add(new Separator());

        string[] colors = {
            "#000000", "#D02020", "#195BCA", "#16803C",
            "#F0B800", "#A131A8", "#FFFFFF"
        };
        var palette = new MenuItem { Header = "선 색상", Name = "InkPalette" };
        var swatches = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var color = new TextBox
        {
            Name = "InkColor",
            Text = "#000000",
            MaxLength = 7,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        foreach (var value in colors)
        {
            var button = new Button
            {
                Width = 24, Height = 24, MinHeight = 24, MinWidth = 24,
                Padding = new Thickness(0),
                Content = new Border
                {
                    Width = 20, Height = 20,
                    BorderBrush = MacAppearance.Line, BorderThickness = new Thickness(1),
                    Background = new SolidColorBrush(Color.Parse(value))
                }
            };
            MacAppearance.Describe(button, value);
            button.Click += (_, _) =>
            {
                // Avalonia packs the colour as ARGB in ToUInt32. ORing with 0xFF000000 forces full
                // opacity, and the same mask is applied in the text box handler and the text
                // dialog.
                ink.Color = Color.Parse(value).ToUInt32() | 0xFF000000u;
                color.Text = value;
            };
            swatches.Children.Add(button);
        }
        // Only a complete, parseable seven-character value changes the ink colour, so partial
        // typing such as "#12" is ignored.
        color.TextChanged += (_, _) =>
        {
            if (color.Text is { Length: 7 } text && Color.TryParse(text, out var value))
                ink.Color = value.ToUInt32() | 0xFF000000u;
        };
        drawingColorPicker = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        drawingColorPicker.Content = new StackPanel
        {
            Width = 200, Spacing = 8,
            Children = { TeacherAppearance.Caption("선 색상"), swatches, color }
        };
        drawingColorPicker.FlyoutPresenterClasses.Add("drawing-color-picker");
        Styles.Add(new Style(s => s.OfType<FlyoutPresenter>().Class("drawing-color-picker"))
        {
            Setters = { new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)) }
        });
        // The menu is hidden first, and the flyout is posted so it opens after the menu has
        // closed, anchored to the pen button.
        palette.Click += (_, _) =>
        {
            drawingMenu.Hide();
            Dispatcher.UIThread.Post(() =>
            {
                if (closing || !IsVisible) return;
                drawingColorPicker.ShowAt(pen);
                color.Focus();
            });
        };
        var width = new MenuItem { Name = "InkWidth", Header = "선 두께 (픽셀)" };
        foreach (var size in new[] { 1, 2, 4, 6, 8 })
        {
            var item = new MenuItem
            {
                Header = $"{size} 픽셀", Tag = size,
                ToggleType = MenuItemToggleType.Radio, GroupName = "InkWidth"
            };
            item.Click += (_, _) => ink.PenWidth = size;
            width.Items.Add(item);
        }
        drawingMenu.Items.Add(palette);
        drawingMenu.Items.Add(width);
        drawingMenu.Opening += (_, _) =>
        {
            interaction.IsChecked = inkInput.Drawing;
            foreach (var item in tools)
                item.IsChecked = inkInput.Drawing && inkInput.Tool == (InkTool)item.Tag!;
            // Colour and width are hidden while the text tool is active in drawing mode, because
            // the text dialog has its own colour and size. Colour is only disabled while erasing.
            palette.IsVisible = width.IsVisible = !inkInput.Drawing || inkInput.Tool != InkTool.Text;
            palette.IsEnabled = !inkInput.Erasing;
            // Shows the low 24 bits as six hex digits, so the alpha byte forced on elsewhere never
            // appears in the box.
            color.Text = $"#{ink.Color & 0xFFFFFF:X6}";
            foreach (var item in width.Items.OfType<MenuItem>())
                item.IsChecked = ink.PenWidth == (int)item.Tag!;
        };
        // DrawingMenuButton raises Click without toggling, so this handler is the pen button's
        // only click behaviour.
        pen.Click += (_, _) => drawingMenu.ShowAt(pen);

        eraserMenu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        foreach (var size in new[] { 8, 16, 24, 32, 48, 64 })
        {
            var item = new MenuItem
            {
                Header = $"{size} 픽셀",
                Tag = size,
                ToggleType = MenuItemToggleType.Radio,
                GroupName = "InkEraserWidth"
            };
            item.Click += (_, _) => ink.EraserWidth = size;
            eraserMenu.Items.Add(item);
        }
        eraserMenu.Opening += (_, _) =>
        {
            foreach (MenuItem item in eraserMenu.Items)
                item.IsChecked = ink.EraserWidth == (int)item.Tag!;
        };
        // A plain ToggleButton flips itself before Click is raised. Forcing it back to checked
        // means a click always selects the eraser and opens the size menu.
        erase.Click += (_, _) =>
        {
            erase.IsChecked = true;
            eraserMenu.ShowAt(erase);
        };
    }

    /// <summary>
    /// Opens a modal dialog for text to place at the requested point. The OK handler validates the
    /// input and stamps the text into the ink layer, closing the dialog only on success. Errors and
    /// invalid colours are shown in the dialog instead.
    /// </summary>
    private async Task InsertDrawingTextAsync(Point point)
    {
        if (closing) return;
        var text = new TextBox
        {
            Name = "InkText",
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 110, MaxLength = 2000,
            Watermark = "입력할 글자", VerticalContentAlignment = VerticalAlignment.Center
        };
        var font = new TextBox
        {
            Text = FontFamily.Default.Name, Watermark = "글꼴 이름",
            VerticalContentAlignment = VerticalAlignment.Center
        };
        var size = new ComboBox { ItemsSource = new[] { 10, 12, 14, 18, 24, 32, 48, 64, 96 }, SelectedIndex = 3 };
        var bold = new CheckBox { Content = "굵게" };
        var italic = new CheckBox { Content = "기울임" };
        var color = new TextBox
        {
            Name = "InkTextColor",
            Text = $"#{ink.Color & 0xFFFFFF:X6}", MaxLength = 7, Width = 105,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        var feedback = new TextBlock
        {
            Foreground = MacAppearance.Muted,
            TextWrapping = TextWrapping.Wrap
        };
        var popup = new Window { Title = "글자 입력", Width = 460, Height = 410, MinWidth = 380, MinHeight = 380, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        Ui.Apply(popup);
        var ok = Ui.Button("넣기", () =>
        {
            // Ignore the request while an IME composition is still in progress.
            if (text.GetVisualDescendants().OfType<TextPresenter>()
                .Any(p => !string.IsNullOrEmpty(p.PreeditText)))
                return;
            // Blank text leaves the dialog open with no message.
            if (string.IsNullOrWhiteSpace(text.Text)) return;
            // The colour must be exactly seven characters and parse, otherwise a format hint is
            // shown and the dialog stays open.
            if (color.Text is not { Length: 7 } colorText || !Color.TryParse(colorText, out var parsed))
            {
                feedback.Text = "색상은 #RRGGBB 형식으로 입력해 주세요.";
                return;
            }
            try
            {
                ink.BeginAction();
                // The point is truncated to whole pixels, and width and height are 0 for text. If
                // no size is selected, 18 is used, which is also the default selection at index 3.
                ink.Shape(InkTool.Text, (int)point.X, (int)point.Y, 0, 0, text.Text,
                    font.Text, size.SelectedItem is int value ? value : 18,
                    bold.IsChecked.GetValueOrDefault(), italic.IsChecked.GetValueOrDefault(),
                    parsed.ToUInt32() | 0xFF000000u);
                popup.Close();
            }
            catch { feedback.Text = "글자를 그리지 못했습니다. 글꼴과 입력 내용을 확인해 주세요."; }
        });
        var cancel = Ui.Button("취소", popup.Close);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8,
            Children = { ok, cancel }
        };
        var options = new WrapPanel { ItemSpacing = 10 };
        options.Children.Add(size);
        options.Children.Add(bold);
        options.Children.Add(italic);
        var colorRow = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { TeacherAppearance.Caption("글자 색상"), color }
        };
        var content = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto,Auto,Auto,Auto,Auto"),
            Margin = new Thickness(12), RowSpacing = 8
        };
        content.Children.Add(text);
        Grid.SetRow(font, 1); content.Children.Add(font);
        Grid.SetRow(options, 2); content.Children.Add(options);
        Grid.SetRow(colorRow, 3); content.Children.Add(colorRow);
        Grid.SetRow(feedback, 4); content.Children.Add(feedback);
        Grid.SetRow(actions, 5); content.Children.Add(actions);
        popup.Content = MacAppearance.Frame(popup, content);
        // Awaited as a modal dialog, so the lecture window is blocked until the dialog closes.
        await popup.ShowDialog(this);
    }

    /// <summary>
    /// Moves the surface into a ScrollViewer inserted at index 0, so the ink input, added earlier,
    /// still draws above it. It also gives the picture a second row for the student tool strip. The
    /// ink input stays in row 0 with the viewer.
    /// </summary>
    private void BuildMacScreenTools()
    {
        picture.Children.Remove(surface);
        var scroll = new ScrollViewer
        {
            Content = surface,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        picture.RowDefinitions = new RowDefinitions("*,Auto");
        picture.Children.Insert(0, scroll);
        speakerButton = MacAppearance.Tool("스피커 음소거",
            "M2,8 L5,8 L9,4 L9,16 L5,12 L2,12 Z M12,7 C14,8 14,12 12,13 M15,4 C19,7 19,13 15,16");
        speakerButton.Click += (_, _) =>
            speaker.IsChecked = !speaker.IsChecked.GetValueOrDefault();
        UpdateSpeakerIcon();
        var audioControls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        audioControls.Children.Add(speakerButton);
        audioControls.Children.Add(outputVolume);
        screenTools.Children.Add(audioControls);
        var fit = MacAppearance.Tool("화면 맞춤 · 원본 크기로 보기",
            "M2,7 L2,3 L7,3 M13,3 L18,3 L18,7 M18,13 L18,17 L13,17 M7,17 L2,17 L2,13");
        fit.Name = "FitStage";
        fit.Classes.Set("selected", true);
        // Fit mode disables scrolling and stretches the surface. Original-size mode enables
        // automatic scrollbars and centres the content. UpdateExtent runs last so the new mode
        // takes effect.
        fit.Click += (_, _) =>
        {
            surface.Fit = !surface.Fit;
            fit.Classes.Set("selected", surface.Fit);
            scroll.HorizontalScrollBarVisibility = surface.Fit
                ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
            scroll.VerticalScrollBarVisibility = surface.Fit
                ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
            scroll.HorizontalContentAlignment = surface.Fit
                ? HorizontalAlignment.Stretch : HorizontalAlignment.Center;
            scroll.VerticalContentAlignment = surface.Fit
                ? VerticalAlignment.Stretch : VerticalAlignment.Center;
            MacAppearance.Describe(fit, surface.Fit
                ? "화면 맞춤 · 원본 크기로 보기" : "원본 크기 · 화면에 맞추기");
            surface.UpdateExtent();
        };
        Grid.SetColumn(fit, 1);
        screenTools.Children.Add(fit);
        Grid.SetRow(screenTools, 1);
        picture.Children.Add(screenTools);

        audioTools.Margin = new Thickness(0);
        voiceStrip.Child = audioTools;
        voice.Classes.Add("quiet");
    }

    /// <summary>
    /// The speaker button exists only after BuildMacScreenTools. Before that this method does
    /// nothing.
    /// </summary>
    private void UpdateSpeakerIcon()
    {
        if (speakerButton is null) return;
        var muted = !speaker.IsChecked.GetValueOrDefault();
        speakerButton.Content = MacAppearance.Icon(muted
            ? "M2,8 L5,8 L9,4 L9,16 L5,12 L2,12 Z M13,7 L18,12 M18,7 L13,12"
            : "M2,8 L5,8 L9,4 L9,16 L5,12 L2,12 Z M12,7 C14,8 14,12 12,13 M15,4 C19,7 19,13 15,16");
        speakerButton.Classes.Set("selected", muted);
        MacAppearance.Describe(speakerButton, muted ? "스피커 음소거 해제" : "스피커 음소거");
    }

    /// <summary>
    /// The status text fills the left column and the participant count sits in the right one.
    /// Refresh fills the count only for a teacher.
    /// </summary>
    private Border BuildMacFooter()
    {
        status.FontSize = 11;
        status.Foreground = MacAppearance.Muted;
        status.VerticalAlignment = VerticalAlignment.Center;
        status.Margin = new Thickness(0);
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        grid.Children.Add(status);
        Grid.SetColumn(connectedCount, 1);
        grid.Children.Add(connectedCount);
        return new Border
        {
            Child = grid,
            Background = MacAppearance.Canvas,
            BorderBrush = MacAppearance.Line,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(18, 8)
        };
    }

    /// <summary>
    /// The role label starts with the same text JoinCoreAsync assigns for the student role, and the
    /// teacher branch overwrites it. The version caption uses the null-forgiving operator, unlike
    /// the window title.
    /// </summary>
    private Control BuildMacHeader()
    {
        var version = TeacherAppearance.Caption(typeof(LectureWindow).Assembly.GetName().Version!.ToString(3));
        role.Text = "학생";
        role.FontSize = 12;
        role.Foreground = MacAppearance.Muted;
        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        left.Children.Add(brand);
        left.Children.Add(version);
        left.Children.Add(role);

        chatToggle = MacAppearance.Tool("채팅 접기",
            "M1,2 H15 V11 H7 L3,15 V11 H1 Z");
        chatToggle.Name = "ChatPanelToggle";
        // Focus is moved to the toggle before the panel hides, so keyboard focus is not left
        // inside a hidden panel.
        chatToggle.Click += (_, _) =>
        {
            if (chatExpanded && chatPanel.IsKeyboardFocusWithin) chatToggle.Focus();
            chatExpanded = !chatExpanded;
            chatPanel.IsVisible = chatExpanded;
            ArrangeWorkspace();
            TeacherAppearance.SetIconActive(chatToggle, chatExpanded);
            MacAppearance.Describe(chatToggle,
                chatExpanded ? "채팅 접기" : "채팅 펼치기");
        };
        TeacherAppearance.SetIconActive(chatToggle, true);
        settingsToggle = MacAppearance.Tool("설정",
            "M8,1 H12 L12.6,3.5 L14.2,4.4 L16.7,3.7 L18.7,7.2 L16.8,9 V11 L18.7,12.8 L16.7,16.3 L14.2,15.6 L12.6,16.5 L12,19 H8 L7.4,16.5 L5.8,15.6 L3.3,16.3 L1.3,12.8 L3.2,11 V9 L1.3,7.2 L3.3,3.7 L5.8,4.4 L7.4,3.5 Z M7,10 A3,3 0 1 0 13,10 A3,3 0 1 0 7,10");
        settingsToggle.Name = "SettingsPanelToggle";
        // For a teacher it toggles the settings column. For a student it opens a one-item context
        // menu that asks the session to refresh the screen, enabled only while the state snapshot
        // is ready.
        settingsToggle.Click += (_, _) =>
        {
            if (teacherTools.IsVisible)
            {
                settingsPanel.IsVisible = !settingsPanel.IsVisible;
                TeacherAppearance.SetIconActive(settingsToggle, settingsPanel.IsVisible);
                ArrangeWorkspace();
            }
            else
            {
                var refresh = new MenuItem { Header = "강의 화면 새로고침", IsEnabled = student?.State.Snapshot.Ready == true };
                refresh.Click += async (_, _) =>
                {
                    try { if (student != null) await student.RefreshAsync(); }
                    catch { SetStatus("화면 새로고침을 요청하지 못했습니다."); }
                };
                var menu = new ContextMenu();
                menu.Items.Add(refresh);
                menu.Open(settingsToggle);
            }
        };
        var pin = MacAppearance.Tool("항상 위에 고정",
            "M8,2 H12 M9,2 V7 L5,11 V13 H15 V11 L11,7 V2 M10,13 V19");
        pin.Click += (_, _) =>
        {
            Topmost = !Topmost;
            TeacherAppearance.SetIconActive(pin, Topmost);
        };
        // Goes just before the last toolbar item, which is the broadcast button at this point.
        teacherTools.Children.Insert(Math.Max(0, teacherTools.Children.Count - 1), pin);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(chatToggle);
        actions.Children.Add(settingsToggle);
        actions.Children.Add(teacherTools);
        var columns = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 16,
            Margin = new Thickness(18, 10)
        };
        columns.Children.Add(left);
        Grid.SetColumn(actions, 1);
        columns.Children.Add(actions);
        return MacAppearance.Below(columns, Brushes.White);
    }

    /// <summary>
    /// Fills the teacher settings column with the source selector and its explanation, the
    /// microphone and PC-sound slots, and the send volume row. It also inserts a participants
    /// button into the teacher toolbar and another into the student chat title bar.
    /// </summary>
    private void BuildMacSettings()
    {
        source.Width = double.NaN;
        source.HorizontalAlignment = HorizontalAlignment.Stretch;
        microphone.Content = "마이크";
        var explanation = TeacherAppearance.Caption(
            "화면을 고른 뒤 드래그로 전송할 영역을 지정합니다.");
        explanation.TextWrapping = TextWrapping.Wrap;
        source.SelectionChanged += (_, _) => explanation.Text =
            source.SelectedIndex == 1 ? "빈 칠판에 판서합니다."
                : "화면을 고른 뒤 드래그로 전송할 영역을 지정합니다.";
        var gainLabel = TeacherAppearance.Caption("100%");
        var gainRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 8 };
        gainRow.Children.Add(TeacherAppearance.Caption("전송 음량"));
        Grid.SetColumn(sendVolume, 1);
        gainRow.Children.Add(sendVolume);
        Grid.SetColumn(gainLabel, 2);
        gainRow.Children.Add(gainLabel);
        sendVolume.ValueChanged += (_, _) =>
        {
            gainLabel.Text = $"{sendVolume.Value:0}%";
            ApplyAudioLevels();
        };
        outputVolume.ValueChanged += (_, _) => ApplyAudioLevels();
        MacAppearance.Describe(sendVolume, "오디오 전송 음량");
        MacAppearance.Describe(outputVolume, "스피커 음량");
        var controls = new StackPanel
        {
            Margin = new Thickness(14, 11),
            Spacing = 8,
            Children =
            {
                TeacherAppearance.Heading("공유 화면"),
                source, explanation,
                TeacherAppearance.Divider(),
                microphoneSlot, speakerSlot,
                TeacherAppearance.Divider()
            }
        };
        controls.Children.Add(TeacherAppearance.Heading("오디오 장치"));
        controls.Children.Add(TeacherAppearance.Caption("송출 장치"));
        controls.Children.Add(new Border
        {
            Background = Brushes.White, BorderBrush = MacAppearance.Line, BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 7),
            Child = new TextBlock { Text = "Ubuntu 기본 입력·출력 장치", Foreground = MacAppearance.Ink }
        });
        controls.Children.Add(gainRow);
        controls.Children.Add(new TextBlock
        {
            Text = "마이크와 기본 출력 장치의 PC 소리를 각각 선택해 송출합니다.",
            FontSize = 12, Foreground = MacAppearance.Muted, TextWrapping = TextWrapping.Wrap
        });
        settingsPanel.Background = TeacherAppearance.Paper;
        settingsPanel.BorderBrush = MacAppearance.Line;
        settingsPanel.BorderThickness = new Thickness(1, 0, 0, 0);
        settingsPanel.Child = new ScrollViewer { Name = "TeacherDevicesPanel", Content = controls };
        var participantsToggle = MacAppearance.Tool("참여자 관리",
            "M18,21 A8,8 0 0 0 2,21 M15,8 A5,5 0 1 1 5,8 A5,5 0 1 1 15,8 M22,20 C22,16.63 20,13.5 18,12 A5,5 0 0 0 17.55,3.7");
        participantsToggle.Click += (_, _) => ShowParticipants();
        // Inserted two places from the end, which puts it before the pin and broadcast buttons
        // already in the toolbar.
        teacherTools.Children.Insert(Math.Max(0, teacherTools.Children.Count - 2), participantsToggle);
        var accessoryParticipants = MacAppearance.Tool("참여자",
            "M18,21 A8,8 0 0 0 2,21 M15,8 A5,5 0 1 1 5,8 A5,5 0 1 1 15,8 M22,20 C22,16.63 20,13.5 18,12 A5,5 0 0 0 17.55,3.7");
        accessoryParticipants.Click += (_, _) => ShowParticipants();
        chatActions.Children.Add(accessoryParticipants);
    }

    /// <summary>
    /// The move happens only while the microphone is not yet in its slot, so repeated arranges do
    /// it once. Outside teaching the settings panel is forced hidden and the chat title actions are
    /// shown.
    /// </summary>
    private void UpdateRoleSettings(bool teaching)
    {
        if (teaching && !ReferenceEquals(microphone.Parent, microphoneSlot))
        {
            audioTools.Children.Remove(microphone);
            audioTools.Children.Remove(speaker);
            microphoneSlot.Child = microphone;
            speakerSlot.Child = pcSound;
        }
        if (!teaching) settingsPanel.IsVisible = false;
        chatActions.IsVisible = !teaching;
    }

    /// <summary>
    /// Rounds the slider values to whole percentages, for example 49.6 becomes 50. It does nothing
    /// until audio has been created.
    /// </summary>
    private void ApplyAudioLevels()
    {
        if (audio == null) return;
        audio.SendLevel.Volume = (int)Math.Round(sendVolume.Value);
        audio.OutputLevel.Volume = (int)Math.Round(outputVolume.Value);
    }

    /// <summary>
    /// Reuses the open window if there is one. For a teacher the list is bound to the people box's
    /// items and, two-way, to its selection, so choosing someone here enables invite and revoke. A
    /// student gets a copy of the names taken when the window opens, which is not refreshed
    /// afterwards.
    /// </summary>
    private void ShowParticipants()
    {
        if (participantsWindow is not null)
        {
            participantsWindow.Activate();
            return;
        }
        var list = new ListBox { BorderThickness = new Thickness(0) };
        var bindings = new List<IDisposable>();
        if (teacherTools.IsVisible)
        {
            bindings.Add(list.Bind(ItemsControl.ItemsSourceProperty,
                new Avalonia.Data.Binding("ItemsSource") { Source = people }));
            bindings.Add(list.Bind(SelectingItemsControl.SelectedItemProperty,
                new Avalonia.Data.Binding("SelectedItem") { Source = people, Mode = Avalonia.Data.BindingMode.TwoWay }));
            list.ItemTemplate = people.ItemTemplate;
        }
        else list.ItemsSource = student?.State.Snapshot.Participants
            .Select(p => p.Name).ToArray() ?? Array.Empty<string>();
        var content = new DockPanel { Margin = new Thickness(12) };
        var title = TeacherAppearance.Heading(teacherTools.IsVisible ? "발언 가능한 참여자" : "참여자");
        title.Margin = new Thickness(0, 0, 0, 10);
        DockPanel.SetDock(title, Dock.Top);
        content.Children.Add(title);
        if (teacherTools.IsVisible)
        {
            DockPanel.SetDock(rosterActions, Dock.Bottom);
            content.Children.Add(rosterActions);
        }
        content.Children.Add(list);
        var popup = new Window { Title = "참여자", Width = 360, Height = 340, MinWidth = 300, MinHeight = 240, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        Ui.Apply(popup);
        popup.Content = MacAppearance.Frame(popup, content);
        participantsWindow = popup;
        popup.Closed += (_, _) =>
        {
            // rosterActions is one control shared by every opening, so it is detached and the
            // bindings disposed on close so the next window can host it again.
            content.Children.Remove(rosterActions);
            foreach (var binding in bindings) binding.Dispose();
            popup.Content = null;
            participantsWindow = null;
        };
        // Shown non-modal and owned by the lecture window. OnClosing and the student observer
        // close it explicitly.
        popup.Show(this);
    }

    // Clicking opens the drawing menu instead of toggling the button.
    private sealed class DrawingMenuButton : ToggleButton
    {
        /// <summary>
        /// Keeps the ToggleButton style key so this subclass is styled like the eraser.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(ToggleButton);

        /// <summary>
        /// Raises Click without calling the base OnClick, so IsChecked changes only from the menu
        /// and eraser handlers.
        /// </summary>
        protected override void OnClick() => RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }
}
