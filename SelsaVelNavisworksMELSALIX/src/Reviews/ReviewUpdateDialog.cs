/*
 * Dialog for editing a review's state, priority, stage, responsible person and comment, with an
 * option to take a new capture. It preselects its controls from the record and hands the edited
 * values to ReviewActions.Update.
 */
using System; using System.Windows; using System.Windows.Controls; using SelsaVel.Navisworks.MELSALIX.Controls;
namespace SelsaVel.Navisworks.MELSALIX.Reviews
{
 public partial class ReviewUpdateDialog:SCWindow
 {
  /// <summary>
  /// Stage is formatted as the number plus " %", e.g. 75 becomes "75 %", to match the combo box
  /// item text.
  /// </summary>
  readonly ReviewRecord review; internal ReviewUpdateDialog(ReviewRecord record){review=record;InitializeComponent();ShowActivated=true;Loaded+=(s,e)=>{ReviewUi.Apply(this);Activate();CommentBox.Focus();System.Windows.Input.Keyboard.Focus(CommentBox);};TitleText.Text=record.Number+" · "+record.Title;ResponsibleBox.Text=record.Responsible;Select(StateBox,record.State);Select(PriorityBox,record.Priority);Select(StageBox,record.Stage+" %");}
  /// <summary>
  /// Matching ignores case. When no item matches, the first item is selected, and that value is
  /// saved if the user does not change it.
  /// </summary>
  void Select(ComboBox box,string value){foreach(ComboBoxItem item in box.Items) if(string.Equals(item.Content.ToString(),value,StringComparison.OrdinalIgnoreCase)){box.SelectedItem=item;return;}box.SelectedIndex=0;}
  string Value(ComboBox box){var item=box.SelectedItem as ComboBoxItem;return item==null?"":item.Content.ToString();}
  /// <summary>
  /// "75 %" is parsed to 75. int.Parse throws on an empty selection, and that error, like any error
  /// from Update, is shown while the dialog stays open. DialogResult is set only after a successful
  /// save.
  /// </summary>
  void SaveClick(object sender,RoutedEventArgs e){try{ReviewActions.Update(review,Value(StateBox),Value(PriorityBox),int.Parse(Value(StageBox).Replace("%","").Trim()),ResponsibleBox.Text.Trim(),CommentBox.Text.Trim(),NewCaptureBox.IsChecked==true);DialogResult=true;}catch(Exception ex){MessageBox.Show(ex.Message,"INteghra-X Reviews");}}
  void CancelClick(object sender,RoutedEventArgs e){DialogResult=false;}
 }
}
