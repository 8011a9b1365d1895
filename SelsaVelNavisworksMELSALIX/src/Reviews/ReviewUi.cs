/*
 * Restyles WPF windows to dark text on light backgrounds and adjusts their mouse and keyboard
 * handling when they are hosted from Windows Forms. Apply walks the visual tree recursively to
 * recolor inputs, labels and grids. It also hooks handlers for text focus, combo drop-downs,
 * date-picker calendars and window dragging. Drop-downs and calendars open in popups outside the
 * window's tree, so their handlers restyle that content when it appears. EnableModelessKeyboard
 * lets a modeless window receive keyboard input through ElementHost.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Forms.Integration;

namespace SelsaVel.Navisworks.MELSALIX.Reviews {
 internal static class ReviewUi {
  /// <summary>
  /// These brushes are shared by every element the class restyles.
  /// </summary>
  static readonly Brush Dark=new SolidColorBrush(Color.FromRgb(16,36,51));
  static readonly Brush Light=new SolidColorBrush(Color.FromRgb(215,224,229));
  static readonly Brush Border=new SolidColorBrush(Color.FromRgb(91,111,124));
  static readonly Brush Selection=new SolidColorBrush(Color.FromRgb(38,123,171));

  /// <summary>
  /// Without the interop call, a WPF window shown modelessly from a Windows Forms message loop does
  /// not receive its keyboard messages. ShowActivated makes the window take focus when it is shown.
  /// </summary>
  internal static void EnableModelessKeyboard(Window window){
   if(window==null)return;
   ElementHost.EnableModelessKeyboardInterop(window);
   window.ShowActivated=true;
  }

  /// <summary>
  /// Only elements present in the visual tree at call time are styled. Elements created later are
  /// reached only through the popup handlers.
  /// </summary>
  internal static void Apply(DependencyObject root){
   if(root==null)return;
   var window=root as Window;
   // Each handler is detached before it is attached, so calling Apply again never registers it
   // twice.
   if(window!=null){window.PreviewMouseLeftButtonDown-=WindowMouseDown;window.PreviewMouseLeftButtonDown+=WindowMouseDown;}
   var label=root as TextBlock;
   // TextBlocks are recolored only under the light-background hosts that HasLightHost looks for;
   // other labels keep their own foreground.
   if(label!=null&&HasLightHost(label)){label.Foreground=Dark;label.Opacity=1;}
   var field=root as TextBox;
   if(field!=null){field.Foreground=Dark;field.Background=Light;field.CaretBrush=Dark;field.BorderBrush=Border;field.SelectionBrush=Selection;field.SelectionTextBrush=Brushes.White;field.IsHitTestVisible=true;field.Focusable=true;field.Cursor=Cursors.IBeam;field.Opacity=1;field.FontSize=14;field.PreviewMouseLeftButtonDown-=ActivateTextBox;field.PreviewMouseLeftButtonDown+=ActivateTextBox;}
   var combo=root as ComboBox;
   // A new item style is built on every call and replaces any existing ItemContainerStyle.
   if(combo!=null){combo.Foreground=Dark;combo.Background=Light;combo.BorderBrush=Border;combo.IsHitTestVisible=true;combo.Focusable=true;combo.Opacity=1;combo.FontSize=14;var style=new Style(typeof(ComboBoxItem));style.Setters.Add(new Setter(Control.ForegroundProperty,Dark));style.Setters.Add(new Setter(Control.BackgroundProperty,Light));combo.ItemContainerStyle=style;combo.DropDownOpened-=ComboOpened;combo.DropDownOpened+=ComboOpened;}
   var item=root as ComboBoxItem;
   if(item!=null){item.Foreground=Dark;item.Background=Light;}
   var picker=root as DatePicker;
   if(picker!=null){picker.Foreground=Dark;picker.Background=Light;picker.BorderBrush=Border;picker.IsHitTestVisible=true;picker.Focusable=true;picker.CalendarOpened-=CalendarOpened;picker.CalendarOpened+=CalendarOpened;}
   var grid=root as DataGrid;
   if(grid!=null){grid.Foreground=Dark;grid.Background=Light;grid.RowBackground=Light;grid.AlternatingRowBackground=new SolidColorBrush(Color.FromRgb(198,211,219));}
   int count=VisualTreeHelper.GetChildrenCount(root);
   for(int i=0;i<count;i++)Apply(VisualTreeHelper.GetChild(root,i));
  }

  /// <summary>
  /// Activates the owning window before focusing, so keystrokes reach this box. The event is left
  /// unhandled, so the normal click behavior, such as caret placement, still runs.
  /// </summary>
  static void ActivateTextBox(object sender,MouseButtonEventArgs e){
   TextBox field=sender as TextBox;
   if(field==null)return;
   Window window=Window.GetWindow(field);
   if(window!=null)window.Activate();
   field.Focus();
   Keyboard.Focus(field);
  }

  /// <summary>
  /// Items may be ComboBoxItem objects or data items that need their generated container.
  /// Containers not yet generated come back null and are skipped. The deferred Apply runs after the
  /// opening is processed, reaching content that appears later.
  /// </summary>
  static void ComboOpened(object sender,EventArgs e){
   ComboBox combo=sender as ComboBox;
   if(combo==null)return;
   foreach(object value in combo.Items){
    ComboBoxItem option=value as ComboBoxItem;
    if(option==null)option=combo.ItemContainerGenerator.ContainerFromItem(value) as ComboBoxItem;
    if(option!=null){option.Foreground=Dark;option.Background=Light;option.Opacity=1;Apply(option);}
   }
   combo.Dispatcher.BeginInvoke(new Action(()=>Apply(combo)));
  }

  static void CalendarOpened(object sender,RoutedEventArgs e){
   DatePicker picker=sender as DatePicker;
   if(picker==null)return;
   // The calendar is found through the template part name. A template without that part leaves the
   // calendar unstyled.
   Popup popup=picker.Template.FindName("PART_Popup",picker) as Popup;
   if(popup!=null&&popup.Child!=null)ApplyCalendar(popup.Child);
  }

  /// <summary>
  /// Unlike Apply, this recolors every TextBlock it meets, because the whole calendar popup has a
  /// light background.
  /// </summary>
  static void ApplyCalendar(DependencyObject root){
   if(root==null)return;
   var label=root as TextBlock;
   if(label!=null){label.Foreground=Dark;label.Opacity=1;}
   var calendar=root as Calendar;
   if(calendar!=null){calendar.Foreground=Dark;calendar.Background=Light;calendar.Opacity=1;}
   var day=root as CalendarDayButton;
   if(day!=null){day.Foreground=Dark;day.Background=Brushes.White;day.Opacity=1;}
   var header=root as CalendarButton;
   if(header!=null){header.Foreground=Dark;header.Background=Light;header.Opacity=1;}
   int count=VisualTreeHelper.GetChildrenCount(root);
   for(int i=0;i<count;i++)ApplyCalendar(VisualTreeHelper.GetChild(root,i));
  }

  /// <summary>
  /// The walk starts with the element itself and climbs through every visual ancestor.
  /// </summary>
  static bool HasLightHost(DependencyObject value){
   for(DependencyObject item=value;item!=null;item=VisualTreeHelper.GetParent(item)){
    if(item is ComboBoxItem||item is CalendarDayButton||item is CalendarButton||item is DataGridColumnHeader||item is DataGridCell)return true;
   }
   return false;
  }

  static void WindowMouseDown(object sender,MouseButtonEventArgs e){
   Window window=sender as Window;
   if(window==null||e.LeftButton!=MouseButtonState.Pressed)return;
   // Only presses within the top 88 device-independent pixels of the window can start a drag.
   if(e.GetPosition(window).Y>88)return;
   DependencyObject item=e.OriginalSource as DependencyObject;
   while(item!=null&&!ReferenceEquals(item,window)){
    // Presses on buttons, text inputs, selectors such as combos and grids, or date pickers keep
    // their normal behavior.
    if(item is ButtonBase||item is TextBoxBase||item is Selector||item is DatePicker)return;
    item=VisualTreeHelper.GetParent(item);
   }
   // DragMove throws if the left button is no longer down; that case is ignored. Marking the event
   // handled stops it from reaching child elements.
   try{window.DragMove();e.Handled=true;}catch{}
  }
 }
}
