/*
 * Defines themed WPF controls: a window, a headered card, a header with titles and logo, a
 * button-like action card, and a progress ring that draws itself. Each styled control's static
 * constructor sets DefaultStyleKey to its own type. That makes WPF apply the style keyed by that
 * type instead of the base control's style. Most of these classes only declare dependency
 * properties for their styles to bind to. SCProgressRing instead does its own drawing in OnRender,
 * using its Value and brush properties.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SelsaVel.Navisworks.MELSALIX.Controls
{
 public class SCWindow:Window
 {
  /// <summary>
  /// Without this override WPF would keep resolving the plain Window style for this subclass.
  /// </summary>
  static SCWindow(){DefaultStyleKeyProperty.OverrideMetadata(typeof(SCWindow),new FrameworkPropertyMetadata(typeof(SCWindow)));}
  /// <summary>
  /// The theme is merged first so the resource reference to the style keyed by this type can
  /// resolve. Because it is a reference rather than a one-time lookup, the style still updates if
  /// the dictionary arrives later. CenterOwner is only a default; EquipmentCommentDialog switches
  /// to Manual placement.
  /// </summary>
  public SCWindow(){SCVisualResources.EnsureLoaded();SetResourceReference(StyleProperty,typeof(SCWindow));WindowStartupLocation=WindowStartupLocation.CenterOwner;}
 }

 /// <summary>
 /// Nothing in this class reads AccentBrush; it is only stored for the card's style. It defaults to
 /// Transparent, so an unset accent draws nothing.
 /// </summary>
 public class SCCard:HeaderedContentControl
 {
  public static readonly DependencyProperty AccentBrushProperty=DependencyProperty.Register("AccentBrush",typeof(Brush),typeof(SCCard),new PropertyMetadata(Brushes.Transparent));
  public Brush AccentBrush{get{return(Brush)GetValue(AccentBrushProperty);}set{SetValue(AccentBrushProperty,value);}}
  static SCCard(){DefaultStyleKeyProperty.OverrideMetadata(typeof(SCCard),new FrameworkPropertyMetadata(typeof(SCCard)));}
 }

 public class SCHeader:ContentControl
 {
  /// <summary>
  /// These defaults apply whenever a header is used without setting the texts. IconData and
  /// LogoSource have no default and stay null until assigned.
  /// </summary>
  public static readonly DependencyProperty ModuleTitleProperty=DependencyProperty.Register("ModuleTitle",typeof(string),typeof(SCHeader),new PropertyMetadata("Avance de equipos"));
  public static readonly DependencyProperty ProductNameProperty=DependencyProperty.Register("ProductName",typeof(string),typeof(SCHeader),new PropertyMetadata("PrisaVia-X BIM"));
  public static readonly DependencyProperty CompanyNameProperty=DependencyProperty.Register("CompanyName",typeof(string),typeof(SCHeader),new PropertyMetadata("PrisaVia-X · Ingeniería Digital Industrial"));
  public static readonly DependencyProperty IconDataProperty=DependencyProperty.Register("IconData",typeof(Geometry),typeof(SCHeader));
  public static readonly DependencyProperty LogoSourceProperty=DependencyProperty.Register("LogoSource",typeof(ImageSource),typeof(SCHeader));
  public string ModuleTitle{get{return(string)GetValue(ModuleTitleProperty);}set{SetValue(ModuleTitleProperty,value);}}
  public string ProductName{get{return(string)GetValue(ProductNameProperty);}set{SetValue(ProductNameProperty,value);}}
  public string CompanyName{get{return(string)GetValue(CompanyNameProperty);}set{SetValue(CompanyNameProperty,value);}}
  public Geometry IconData{get{return(Geometry)GetValue(IconDataProperty);}set{SetValue(IconDataProperty,value);}}
  public ImageSource LogoSource{get{return(ImageSource)GetValue(LogoSourceProperty);}set{SetValue(LogoSourceProperty,value);}}
  static SCHeader(){DefaultStyleKeyProperty.OverrideMetadata(typeof(SCHeader),new FrameworkPropertyMetadata(typeof(SCHeader)));}
 }

 public class SCProgressRing:System.Windows.Controls.Control
 {
  /// <summary>
  /// Value is a percentage coerced into 0..100 before it is stored, so 140 becomes 100 and -5
  /// becomes 0. ValueChanged forces a redraw in addition to the AffectsRender flag.
  /// </summary>
  public static readonly DependencyProperty ValueProperty=DependencyProperty.Register("Value",typeof(double),typeof(SCProgressRing),new FrameworkPropertyMetadata(0.0,FrameworkPropertyMetadataOptions.AffectsRender,ValueChanged,CoerceValue));
  public static readonly DependencyProperty RingThicknessProperty=DependencyProperty.Register("RingThickness",typeof(double),typeof(SCProgressRing),new FrameworkPropertyMetadata(12.0,FrameworkPropertyMetadataOptions.AffectsRender));
  /// <summary>
  /// Default brushes created in static metadata are single instances shared by every ring that
  /// leaves them unset.
  /// </summary>
  public static readonly DependencyProperty TrackBrushProperty=DependencyProperty.Register("TrackBrush",typeof(Brush),typeof(SCProgressRing),new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(0x20,0x3B,0x4F)),FrameworkPropertyMetadataOptions.AffectsRender));
  public static readonly DependencyProperty ProgressBrushProperty=DependencyProperty.Register("ProgressBrush",typeof(Brush),typeof(SCProgressRing),new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(0x2B,0xD3,0x8D)),FrameworkPropertyMetadataOptions.AffectsRender));
  public double Value{get{return(double)GetValue(ValueProperty);}set{SetValue(ValueProperty,value);}}
  public double RingThickness{get{return(double)GetValue(RingThicknessProperty);}set{SetValue(RingThicknessProperty,value);}}
  public Brush TrackBrush{get{return(Brush)GetValue(TrackBrushProperty);}set{SetValue(TrackBrushProperty,value);}}
  public Brush ProgressBrush{get{return(Brush)GetValue(ProgressBrushProperty);}set{SetValue(ProgressBrushProperty,value);}}
  private static object CoerceValue(DependencyObject d,object value){return Math.Max(0,Math.Min(100,(double)value));}
  private static void ValueChanged(DependencyObject d,DependencyPropertyChangedEventArgs e){((SCProgressRing)d).InvalidateVisual();}
  protected override void OnRender(DrawingContext drawingContext)
  {
   base.OnRender(drawingContext);
   // A pen stroke is centred on its path, so the radius is pulled in by half the thickness to keep
   // the ring inside the control. Example: a 100x80 control with thickness 12 gives radius
   // 80/2-6=34, and the stroke spans 28 to 40 from the centre. The thickness is floored at 1, and
   // the radius at 0 for tiny controls.
   double thickness=Math.Max(1,RingThickness);
   double radius=Math.Max(0,Math.Min(ActualWidth,ActualHeight)/2-thickness/2);
   var center=new System.Windows.Point(ActualWidth/2,ActualHeight/2);
   drawingContext.DrawEllipse(null,new Pen(TrackBrush,thickness),center,radius,radius);
   // The track circle has already been drawn at this point. No arc is added when Value is 0 or the
   // control is too small to hold a circle.
   if(Value<=0||radius<=0)return;
   // Each percent maps to 3.6 degrees, so 25 gives 90. At 100 the arc would end exactly where it
   // starts, and an ArcSegment with identical endpoints draws nothing. So a full ring uses 359.999
   // degrees instead.
   double angle=Value>=100?359.999:Value*3.6;
   // Subtracting 90 degrees starts the arc at the top of the circle, and the end point sits the
   // swept angle further clockwise.
   var start=PointOnCircle(center,radius,-90);
   var end=PointOnCircle(center,radius,angle-90);
   var figure=new PathFigure{StartPoint=start,IsClosed=false};
   // The large-arc flag must be set for sweeps over 180 degrees; otherwise WPF joins the two
   // points the short way round. For example, 75 % is 270 degrees and needs the large arc.
   figure.Segments.Add(new ArcSegment(end,new System.Windows.Size(radius,radius),0,angle>180,SweepDirection.Clockwise,true));
   var geometry=new PathGeometry(new[]{figure});
   var pen=new Pen(ProgressBrush,thickness){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round};
   drawingContext.DrawGeometry(null,pen,geometry);
  }
  /// <summary>
  /// Angles are measured from the positive x axis. Because WPF's y axis points down, they increase
  /// clockwise on screen. For example, -90 degrees gives (center.X, center.Y - radius), the top of
  /// the circle.
  /// </summary>
  private static System.Windows.Point PointOnCircle(System.Windows.Point center,double radius,double degrees)
  {double radians=degrees*Math.PI/180;return new System.Windows.Point(center.X+radius*Math.Cos(radians),center.Y+radius*Math.Sin(radians));}
 }

 public class SCActionCard:Button
 {
  /// <summary>
  /// Default title "Acción", empty description and DodgerBlue accent apply to any card created
  /// without them; IconData defaults to null.
  /// </summary>
  public static readonly DependencyProperty TitleProperty=DependencyProperty.Register("Title",typeof(string),typeof(SCActionCard),new PropertyMetadata("Acción"));
  public static readonly DependencyProperty DescriptionProperty=DependencyProperty.Register("Description",typeof(string),typeof(SCActionCard),new PropertyMetadata(string.Empty));
  public static readonly DependencyProperty IconDataProperty=DependencyProperty.Register("IconData",typeof(Geometry),typeof(SCActionCard));
  public static readonly DependencyProperty AccentBrushProperty=DependencyProperty.Register("AccentBrush",typeof(Brush),typeof(SCActionCard),new PropertyMetadata(Brushes.DodgerBlue));
  public string Title{get{return(string)GetValue(TitleProperty);}set{SetValue(TitleProperty,value);}}
  public string Description{get{return(string)GetValue(DescriptionProperty);}set{SetValue(DescriptionProperty,value);}}
  public Geometry IconData{get{return(Geometry)GetValue(IconDataProperty);}set{SetValue(IconDataProperty,value);}}
  public Brush AccentBrush{get{return(Brush)GetValue(AccentBrushProperty);}set{SetValue(AccentBrushProperty,value);}}
  static SCActionCard(){DefaultStyleKeyProperty.OverrideMetadata(typeof(SCActionCard),new FrameworkPropertyMetadata(typeof(SCActionCard)));}
 }
}
