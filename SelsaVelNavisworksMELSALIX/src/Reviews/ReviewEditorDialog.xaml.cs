/*
 * A WPF dialog collects a new finding's fields and turns them into a ReviewDraft for
 * ReviewCreationService.Create. It binds to the active document once, at construction. While it is
 * open it listens for selection changes to keep a count of selected items, and it unsubscribes
 * when it closes. A photo path must exist before a review can be created. The path is either
 * passed in or produced by the capture button, and each capture replaces the previous path.
 * Failures from capture or creation are shown in a message box and leave the dialog open.
 */
using Autodesk.Navisworks.Api;
using SelsaVel.Navisworks.MELSALIX.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace SelsaVel.Navisworks.MELSALIX.Reviews
{
    public partial class ReviewEditorDialog : SCWindow
    {
        /// <summary>
        /// Set only after Create returns, so a caller can tell after closing whether a review was
        /// actually saved.
        /// </summary>
        internal bool ReviewCreated { get; private set; }
        /// <summary>
        /// Captured once; if another document becomes active later, this dialog keeps using this
        /// one.
        /// </summary>
        private Autodesk.Navisworks.Api.Document document;
        /// <summary>
        /// An empty string means no photo yet; CreateClick refuses to proceed in that state.
        /// </summary>
        private string capturePath = "";

        public ReviewEditorDialog(string capturedImage = "")
        {
            this.capturePath = capturedImage ?? "";
            InitializeComponent();
            this.ShowActivated = true;
            document = Autodesk.Navisworks.Api.Application.ActiveDocument;
            this.Loaded += WindowLoaded;
            // Paired with the unsubscribe in WindowClosed so the document does not keep calling
            // into a closed window.
            if (document != null) document.CurrentSelection.Changed += SelectionChanged;
            this.Closed += WindowClosed;
            // Runs in the constructor so the count text is filled before the window is first
            // shown.
            UpdateSelection();
        }

        private void WindowLoaded(object s, RoutedEventArgs e)
        {
            ReviewUi.Apply(this);
            var project = ReviewStore.LoadProject();
            SessionSummary.Text = project.ProjectName + " · " + project.ReviewName + " · " + project.Stage + " % · Revisor: " + project.Reviewer;
            DisciplineBox.SelectedIndex = 0;
            // Index 1 selects the second priority entry as the default, not the first.
            PriorityBox.SelectedIndex = 1;
            // A preview is shown only when a path was handed to the constructor.
            if (!string.IsNullOrWhiteSpace(capturePath)) ShowCapture();
            this.Activate();
            TitleBox.Focus();
            System.Windows.Input.Keyboard.Focus(TitleBox);
        }
        /// <summary>
        /// BeginInvoke queues the refresh on the window's dispatcher instead of updating the text
        /// inside the event handler.
        /// </summary>
        private void SelectionChanged(object sender, EventArgs e) { this.Dispatcher.BeginInvoke(new Action(UpdateSelection)); }
        private void UpdateSelection()
        {
            var selectedCount = document == null ? 0 : document.CurrentSelection.SelectedItems.Count;
            SelectionSummary.Text = selectedCount + " elemento(s) seleccionado(s) · La selección es opcional; la foto toma la vista actual completa.";
        }
        private void WindowClosed(object sender, EventArgs e) { if (document != null) document.CurrentSelection.Changed -= SelectionChanged; }
        /// <summary>
        /// When the selection is not a ComboBoxItem, such as text typed into an editable box, the
        /// box text is returned instead.
        /// </summary>
        private string Selected(ComboBox box) { var item = box.SelectedItem as ComboBoxItem; return item == null ? box.Text : item.Content.ToString(); }
        private void ShowCapture()
        {
            // The path must be absolute for the Uri constructor. OnLoad reads the whole image
            // during EndInit, so the preview does not keep reading from the file afterwards.
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(capturePath);
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            CapturePreview.Source = image;
            CaptureStatus.Text = "Foto capturada: " + System.IO.Path.GetFileName(capturePath);
        }
        private void CaptureClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (document == null || document.Models.Count == 0) throw new InvalidOperationException("No hay un modelo abierto.");
                // "HALLAZGO" is passed where a review number goes, because no number exists yet. A
                // blank title becomes "Sin_titulo", and the tag is empty.
                capturePath = ReviewCaptureService.Capture(document, "HALLAZGO", string.IsNullOrWhiteSpace(TitleBox.Text) ? "Sin_titulo" : TitleBox.Text.Trim(), "");
                ShowCapture();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "PrisaVia-X Reviews"); }
        }
        private void CreateClick(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TitleBox.Text))
            {
                MessageBox.Show("Escriba un título para el hallazgo.", "PrisaVia-X Reviews");
                return;
            }
            // Because this check guarantees a non-blank CapturePath, the service never takes its
            // own capture when called from this dialog.
            if (string.IsNullOrWhiteSpace(capturePath))
            {
                MessageBox.Show("Capture primero la fotografía del hallazgo.", "PrisaVia-X Reviews");
                return;
            }
            try
            {
                // The project supplies the review type and stage, which the dialog does not let
                // the user edit.
                var project = ReviewStore.LoadProject();
                var draft = new ReviewDraft
                {
                    Title = TitleBox.Text.Trim(),
                    Discipline = Selected(DisciplineBox),
                    ReviewType = project.ReviewType,
                    Stage = project.Stage,
                    Priority = Selected(PriorityBox),
                    Responsible = ResponsibleBox.Text.Trim(),
                    DueDate = DueDatePicker.SelectedDate,
                    Description = DescriptionBox.Text.Trim(),
                    RequiredAction = ActionBox.Text.Trim(),
                    CapturePath = capturePath
                };
                var review = ReviewCreationService.Create(draft);
                ReviewCreated = true;
                MessageBox.Show(review.Number + " guardado correctamente.\n\nFotografía: " + review.CapturePath + "\nVista: " + review.SavedViewpointName, "PrisaVia-X Reviews");
                // Closing raises Closed, which runs WindowClosed and detaches the selection
                // handler.
                this.Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "PrisaVia-X Reviews"); }
        }
        private void CancelClick(object sender, RoutedEventArgs e) { this.Close(); }
    }
}
