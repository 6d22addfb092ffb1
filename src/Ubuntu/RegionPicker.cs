/*
 * Lets the user drag a rectangle over a still screen frame in a modal dialog and returns it as a
 * capture region in frame pixels; it also holds shared styling helpers and a drawing-tool enum.
 * SelectAsync shows the frame in a ReceiverSurface under a transparent RegionPicker overlay. The
 * overlay maps pointer positions from its letterboxed view back to frame coordinates and raises
 * Changed on each drag step, so the toolbar can enable confirm and show the size. Confirm closes
 * the dialog with the current region, and cancel closes it with null.
 */
using Av=Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Utilities;
using SkiaSharp;
using LansaLin.Broadcast.Media;
using LansaLin.Receiver;
using LansaLin.Receiver.Mac;

namespace LansaLin.Ubuntu;

internal sealed class RegionPicker:Control{
 /// <summary>
 /// start is the drag anchor in frame coordinates and is non-null only while a drag is active;
 /// selected is the normalized rectangle, also in frame coordinates, which Render scales back onto
 /// the screen.
 /// </summary>
 Av.Point?start;Av.Rect?selected;readonly int width;readonly int height;internal event Action? Changed;
 RegionPicker(int width,int height){this.width=width;this.height=height;}
 internal static async Task<CaptureRegion?> SelectAsync(Window owner,BgraFrame frame,CancellationToken cancellation){
  cancellation.ThrowIfCancellationRequested();using var screen=new ReceiverSurface();screen.SetFrame(new ScreenFrame(frame.Width,frame.Height,frame.Pixels.ToArray(),null));
  var selector=new RegionPicker(frame.Width,frame.Height);var window=new Window{Title="전송 영역 선택",Width=960,Height=640,MinWidth=560,MinHeight=400,WindowStartupLocation=WindowStartupLocation.CenterOwner};Ui.Apply(window);
  // The region is read when confirm is clicked, not when the button is built; cancel closes with
  // null.
  var confirm=Ui.Button("선택 영역 전송",()=>window.Close(selector.Region));confirm.IsEnabled=false;var cancel=Ui.Button("취소",()=>window.Close(default(CaptureRegion)));
  var hint=new TextBlock{Text="화면에서 전송할 영역을 드래그하세요.",VerticalAlignment=VerticalAlignment.Center};
  selector.Changed+=()=>{confirm.IsEnabled=selector.Region is not null;hint.Text=selector.Region is {} r?$"선택 영역 {r.Width} × {r.Height}":"화면에서 전송할 영역을 드래그하세요.";};
  var actions=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8};actions.Children.Add(confirm);actions.Children.Add(cancel);
  var toolbar=new Grid{ColumnDefinitions=new("*,Auto"),Margin=new(12)};toolbar.Children.Add(hint);Grid.SetColumn(actions,1);toolbar.Children.Add(actions);
  var grid=new Grid{RowDefinitions=new("*,Auto")};grid.Children.Add(new Grid{Children={screen,selector}});Grid.SetRow(toolbar,1);grid.Children.Add(toolbar);window.Content=MacAppearance.Frame(window,grid);
  // The callback may run off the UI thread, so the close is posted to the dispatcher; disposing
  // the registration on return stops it from firing later.
  using var registration=cancellation.Register(()=>Av.Threading.Dispatcher.UIThread.Post(()=>window.Close(default(CaptureRegion))));
  // Checking again after the dialog closes turns a cancellation-triggered close into
  // OperationCanceledException instead of a null result.
  var result=await window.ShowDialog<CaptureRegion?>(owner);cancellation.ThrowIfCancellationRequested();return result;
 }
 /// <summary>
 /// Uniform fit: a 1920×1080 frame in 960×600 bounds gives min(0.5, 0.555…) = 0.5, and the origin
 /// (0, 30) centres the 960×540 picture.
 /// </summary>
 double Scale=>Math.Min(Bounds.Width/width,Bounds.Height/height);Av.Point Origin=>new((Bounds.Width-width*Scale)/2,(Bounds.Height-height*Scale)/2);
 /// <summary>
 /// Inverts Scale and Origin and clamps to the frame edges; with the numbers above, (480, 330) maps
 /// to (960, 600).
 /// </summary>
 Av.Point Map(Av.Point point){var o=Origin;return new(Math.Clamp((point.X-o.X)/Scale,0,width),Math.Clamp((point.Y-o.Y)/Scale,0,height));}
 /// <summary>
 /// Selections under 2 pixels in either direction count as none; the int casts drop fractional
 /// coordinates.
 /// </summary>
 internal CaptureRegion? Region=>selected is{Width:>=2,Height:>=2}r?new((int)r.X,(int)r.Y,(int)r.Width,(int)r.Height):null;
 /// <summary>
 /// Scale is zero or less before layout gives the control a size, so presses are ignored then.
 /// Pointer capture keeps move events arriving after the pointer leaves the control, and each new
 /// press clears the previous selection.
 /// </summary>
 protected override void OnPointerPressed(PointerPressedEventArgs e){if(Scale<=0||!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)return;start=Map(e.GetPosition(this));selected=null;e.Pointer.Capture(this);e.Handled=true;Changed?.Invoke();InvalidateVisual();}
 protected override void OnPointerMoved(PointerEventArgs e){if(start is not{} a)return;selected=new Av.Rect(a,Map(e.GetPosition(this))).Normalize();Changed?.Invoke();InvalidateVisual();}
 protected override void OnPointerReleased(PointerReleasedEventArgs e){if(start is {} a)selected=new Av.Rect(a,Map(e.GetPosition(this))).Normalize();start=null;e.Pointer.Capture(null);Changed?.Invoke();InvalidateVisual();}
 /// <summary>
 /// Losing capture ends the drag but keeps the last rectangle drawn.
 /// </summary>
 protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)=>start=null;
 /// <summary>
 /// The transparent fill makes the whole surface hit-testable, so presses outside the picture still
 /// start a drag. The white outline inside a black one stays visible on light and dark content.
 /// </summary>
 public override void Render(DrawingContext context){context.FillRectangle(Brushes.Transparent,new(Bounds.Size));if(selected is not{} s)return;var o=Origin;var r=new Av.Rect(o.X+s.X*Scale,o.Y+s.Y*Scale,s.Width*Scale,s.Height*Scale);context.DrawRectangle(null,new Pen(Brushes.White,2),r);context.DrawRectangle(null,new Pen(Brushes.Black),r.Inflate(2));}
}
internal static class Ui{ internal const double FontSize=13; internal static IBrush Line=>MacAppearance.Line;internal static Button Button(string text,Action action){var b=new Button{Content=text};b.Click+=(_,_)=>action();return b;}
 internal static void AddStyles(Av.Styling.Styles styles){
  styles.Add(new Av.Styling.Style(static s=>s.OfType<Window>()){Setters={new Av.Styling.Setter(TemplatedControl.FontSizeProperty,FontSize)}});
  // The same square corners, minimum height and padding go to four control types.
  foreach(var selector in new Func<Av.Styling.Selector,Av.Styling.Selector>[]{s=>s.OfType<Button>(),s=>s.OfType<ToggleButton>(),s=>s.OfType<TextBox>(),s=>s.OfType<ComboBox>()})styles.Add(new Av.Styling.Style(selector){Setters={new Av.Styling.Setter(TemplatedControl.CornerRadiusProperty,new CornerRadius(0)),new Av.Styling.Setter(Layoutable.MinHeightProperty,34.0),new Av.Styling.Setter(TemplatedControl.PaddingProperty,new Thickness(8,5))}});
  styles.Add(new Av.Styling.Style(static s=>s.OfType<Button>()){Setters={new Av.Styling.Setter(ContentControl.VerticalContentAlignmentProperty,VerticalAlignment.Center)}});
  styles.Add(new Av.Styling.Style(static s=>s.OfType<TextBox>()){Setters={new Av.Styling.Setter(TextBox.VerticalContentAlignmentProperty,VerticalAlignment.Center)}});
 }
 /// <summary>
 /// The shared appearance goes first, then window-local styles for TextBox class "composer" and
 /// ToggleButton class "tool".
 /// </summary>
 internal static void Apply(Window window){TeacherAppearance.Apply(window);window.Styles.Add(new Av.Styling.Style(s=>s.OfType<TextBox>().Class("composer")){Setters={new Av.Styling.Setter(TemplatedControl.CornerRadiusProperty,new CornerRadius(0)),new Av.Styling.Setter(TextBox.VerticalContentAlignmentProperty,VerticalAlignment.Center)}});window.Styles.Add(new Av.Styling.Style(s=>s.OfType<ToggleButton>().Class("tool")){Setters={new Av.Styling.Setter(TemplatedControl.BackgroundProperty,Brushes.Transparent),new Av.Styling.Setter(TemplatedControl.BorderBrushProperty,Brushes.Transparent),new Av.Styling.Setter(TemplatedControl.PaddingProperty,new Thickness(0)),new Av.Styling.Setter(Layoutable.WidthProperty,34.0),new Av.Styling.Setter(Layoutable.HeightProperty,34.0),new Av.Styling.Setter(ContentControl.HorizontalContentAlignmentProperty,HorizontalAlignment.Center),new Av.Styling.Setter(ContentControl.VerticalContentAlignmentProperty,VerticalAlignment.Center)}});}
}
internal enum InkTool{Pen,Line,Arrow,Rectangle,Ellipse,FilledRectangle,FilledEllipse,Text,Eraser}
