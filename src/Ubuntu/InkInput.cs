/*
 * Turns left-button pointer input into edits on an InkLayer. Control coordinates are mapped into
 * the layer's fixed pixel space using one uniform scale and a centred offset. A press starts a
 * layer action and records the anchor point. Pen and eraser draw segment by segment as the pointer
 * moves, while shape tools only preview in Render until release commits them. The Text tool raises
 * TextRequested with the mapped point instead of drawing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using System;
namespace LansaLin.Ubuntu;
/// <summary>Takes pointer input to draw ink, text and shapes on a 1280x720 layer.</summary>
internal sealed class InkInput:Control {
 /// <summary>
 /// previous is the last mapped point, and null means no stroke is in progress; anchor and current
 /// are the start and latest points of the stroke or shape.
 /// </summary>
 Point? previous,anchor,current;
 internal InkLayer Layer { get; set; }
 internal bool Drawing { get; set; }
 internal bool Erasing { get; set; }
 internal InkTool Tool { get; set; }
 internal event Action<Point>? TextRequested;
 public override void Render(DrawingContext context) {
  context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
  // Shapes are previewed here, but pen, text and eraser strokes are not, because those go straight
  // to the layer.
  if(anchor is not Point origin || current is not Point end || (Tool is InkTool.Pen or InkTool.Text or InkTool.Eraser))return;
  double scale=Math.Min(Bounds.Width/InkLayer.Width,Bounds.Height/InkLayer.Height);
  Point Transform(Point p)=>new((Bounds.Width-InkLayer.Width*scale)/2+p.X*scale,(Bounds.Height-InkLayer.Height*scale)/2+p.Y*scale);
  var pen=new Pen(new SolidColorBrush(Color.FromUInt32(Layer.Color),1),Math.Max(1,Layer.PenWidth*scale));
  Point beginning=Transform(origin),finish=Transform(end);
  var rectangle=new Rect(beginning,finish).Normalize();
  if(Tool is InkTool.Ellipse or InkTool.FilledEllipse)context.DrawEllipse(Tool is InkTool.FilledEllipse?pen.Brush:null,pen,rectangle);
  else if(Tool is InkTool.Rectangle or InkTool.FilledRectangle)context.DrawRectangle(Tool is InkTool.FilledRectangle?pen.Brush:null,pen,rectangle);
  else context.DrawLine(pen,beginning,finish);
 }
 Point? Map(Point point) {
  double scale=Math.Min(Bounds.Width/InkLayer.Width,Bounds.Height/InkLayer.Height);
  if(scale<=0)return null;
  // For example, with Bounds 640x720 the scale is 0.5 and the vertical offset is 180, so control
  // point (100,200) maps to layer point (200,40).
  double x=(point.X-(Bounds.Width-InkLayer.Width*scale)/2)/scale,y=(point.Y-(Bounds.Height-InkLayer.Height*scale)/2)/scale;
  return x>=0&&y>=0&&x<InkLayer.Width&&y<InkLayer.Height?new Point(x,y):null;
 }
 protected override void OnPointerPressed(PointerPressedEventArgs e) { var point=e.GetCurrentPoint(this);if(!Drawing||Layer is null||!point.Properties.IsLeftButtonPressed)return;previous=Map(e.GetPosition(this));if(previous is not Point origin)return;if(Tool==InkTool.Text){previous=null;TextRequested?.Invoke(origin);e.Handled=true;return;}Layer.BeginAction();anchor=current=origin;if(Tool is InkTool.Pen or InkTool.Eraser)Layer.Draw((int)origin.X,(int)origin.Y,(int)origin.X,(int)origin.Y,Erasing);e.Pointer.Capture(this);e.Handled=true; }
 protected override void OnPointerMoved(PointerEventArgs e) {
  if(previous is not Point earlier)return;
  // Leaving the layer area clears previous, so later moves do nothing. current keeps the last
  // in-bounds point, and release still commits a shape there.
  if(Map(e.GetPosition(this)) is not Point point){previous=null;return;}
  current=point;
  if(Tool is InkTool.Pen or InkTool.Eraser)Layer.Draw((int)earlier.X,(int)earlier.Y,(int)point.X,(int)point.Y,Erasing);
  previous=point;InvalidateVisual();
 }
 protected override void OnPointerReleased(PointerReleasedEventArgs e) {
  if(anchor is Point origin&&current is Point point&&Tool is not (InkTool.Pen or InkTool.Text or InkTool.Eraser))Layer.Shape(Tool,(int)origin.X,(int)origin.Y,(int)point.X,(int)point.Y,"","sans-serif",18,false,false,null);
  anchor=current=null;previous=null;e.Pointer.Capture(null);InvalidateVisual();
 }
 protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e){anchor=current=previous=null;InvalidateVisual();}
}
