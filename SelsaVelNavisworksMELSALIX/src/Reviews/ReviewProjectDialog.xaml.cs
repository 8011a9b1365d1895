/*
 * A four-step modal wizard edits the review project's settings: general project data, review
 * scope, participant team, and a confirmation summary. On load it reads the stored project from
 * ReviewStore, fills the controls and copies the participants into a local list, so no edit
 * reaches the store until saving. All step changes go through SetStep, which switches the panels,
 * footer buttons and header text; moving forward is gated by Validate for each step passed.
 * SaveClick re-validates steps 1 to 3, builds a new ReviewProjectInfo from the controls and the
 * local list, passes it to ReviewStore.SaveProject, sets Saved and closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SelsaVel.Navisworks.MELSALIX.Controls;
using System.Windows.Media.Imaging;

namespace SelsaVel.Navisworks.MELSALIX.Reviews
{
    public partial class ReviewProjectDialog : SCWindow
    {
        /// <summary>
        /// Identifier written to the saved project. A new review replaces it with a fresh GUID, and
        /// SaveClick fills it in if it is still blank.
        /// </summary>
        private string sessionId = "";
        /// <summary>
        /// When true, the loaded project data is kept but the session gets a new id, creation time,
        /// blank review name and today's date.
        /// </summary>
        private readonly bool startNew;
        /// <summary>
        /// Creation timestamp carried into the saved project; the default DateTime.MinValue is
        /// replaced by DateTime.Now at save.
        /// </summary>
        private DateTime sessionCreated;
        /// <summary>
        /// Current wizard step, kept between 1 and 4 by SetStep. Navigation, Validate callers and
        /// RefreshParticipants read it.
        /// </summary>
        private int activeStep = 1;
        /// <summary>
        /// Full paths chosen through SelectLogo, or empty for no logo; the project stores these
        /// paths, not image data.
        /// </summary>
        private string clientLogoPath = "";
        private string companyLogoPath = "";
        /// <summary>
        /// Working copy owned by the dialog. The grid is bound to this list, and SaveClick copies
        /// each entry again into the project.
        /// </summary>
        private readonly List<ReviewParticipant> participants = new List<ReviewParticipant>();
        /// <summary>
        /// True only after SaveClick stored the project; closing any other way leaves it false, so
        /// a caller can tell a save from a cancel.
        /// </summary>
        internal bool Saved { get; private set; }

        /// <summary>
        /// Filling the controls is deferred to the Loaded event, so ReviewUi.Apply and the data
        /// loading run once the window is loaded.
        /// </summary>
        public ReviewProjectDialog(bool newReview = false)
        {
            startNew = newReview;
            InitializeComponent();
            ShowActivated = true;
            Loaded += WindowLoaded;
        }

        private void WindowLoaded(object s, RoutedEventArgs e)
        {
            ReviewUi.Apply(this);
            var info = ReviewStore.LoadProject();
            // An existing review keeps its stored id and creation time; a new one gets a
            // hyphenated "D" format GUID and the current time.
            sessionId = startNew ? Guid.NewGuid().ToString("D") : info.Id;
            sessionCreated = startNew ? DateTime.Now : info.Created;

            ProjectNameBox.Text = info.ProjectName;
            ProjectCodeBox.Text = info.ProjectCode;
            ClientBox.Text = info.Client;
            CompanyBox.Text = info.Company;
            clientLogoPath = info.ClientLogoPath;
            companyLogoPath = info.CompanyLogoPath;
            ShowLogo(ClientLogoPreview, ClientLogoStatusText, clientLogoPath, "Sin logotipo seleccionado");
            ShowLogo(CompanyLogoPreview, CompanyLogoStatusText, companyLogoPath, "Sin logotipo seleccionado");
            ReviewNameBox.Text = startNew ? "" : info.ReviewName;
            ReviewerBox.Text = info.Reviewer;
            ReviewDatePicker.SelectedDate = startNew ? DateTime.Today : info.ReviewDate;

            Select(TypeBox, info.ReviewType);
            // The stage is stored as an integer, while the combo items show it with a " %" suffix,
            // e.g. 60 is looked up as "60 %". SaveClick reverses this.
            Select(StageBox, info.Stage + " %");
            Select(ParticipantDisciplineBox, "Multidisciplinaria");
            Select(ParticipantRoleBox, "Revisor");

            // Each participant is copied into a new object, so adding or removing people in the
            // dialog does not alter the loaded project's own list.
            foreach (var p in info.Participants)
                participants.Add(new ReviewParticipant
                {
                    Name = p.Name,
                    Company = p.Company,
                    Discipline = p.Discipline,
                    Role = p.Role,
                    Email = p.Email
                });

            RefreshParticipants();
            SetStep(1);
            Activate();
            // A new review carries the project data over, so focus starts on the review name; an
            // existing one starts on the project name.
            if (startNew)
            {
                ReviewNameBox.Focus();
                Keyboard.Focus(ReviewNameBox);
            }
            else
            {
                ProjectNameBox.Focus();
                Keyboard.Focus(ProjectNameBox);
            }
        }

        /// <summary>
        /// Matches item text case-insensitively and selects the first match. With no match the
        /// first item is selected, so an unknown stored value silently becomes the first choice.
        /// The foreach casts every item to ComboBoxItem, so any other item type would throw.
        /// </summary>
        private void Select(ComboBox box, string value)
        {
            foreach (ComboBoxItem item in box.Items)
                if (string.Equals(item.Content.ToString(), value, StringComparison.OrdinalIgnoreCase))
                {
                    box.SelectedItem = item;
                    return;
                }
            box.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the selected item's text, or the typed text when nothing is selected.
        /// </summary>
        private string Value(ComboBox box)
        {
            return box.SelectedItem is ComboBoxItem item ? item.Content.ToString() : box.Text;
        }

        /// <summary>
        /// Step buttons hold their target step number as a string in Tag. Jumping forward validates
        /// every step from the current one up to but not including the target, e.g. from 1 to 4
        /// checks 1, 2 and 3; going back skips validation.
        /// </summary>
        private void GoStepClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button)) return;
            if (!int.TryParse(button.Tag as string, out int step)) return;
            if (step > activeStep && !ValidateToStep(step)) return;
            SetStep(step);
        }

        private void NextClick(object sender, RoutedEventArgs e)
        {
            // Unlike a jump, Next validates only the current step, and does nothing on the last
            // step.
            if (activeStep < 4 && ValidateCurrent()) SetStep(activeStep + 1);
        }

        private void BackClick(object sender, RoutedEventArgs e)
        {
            if (activeStep > 1) SetStep(activeStep - 1);
        }

        private bool ValidateToStep(int target)
        {
            for (int s = activeStep; s < target; s++)
                if (!Validate(s)) return false;
            return true;
        }

        private bool ValidateCurrent() => Validate(activeStep);

        /// <summary>
        /// Each step has one rule; step 4 and any other number always pass. A failure shows a
        /// message, focuses the offending field and returns false.
        /// </summary>
        private bool Validate(int step)
        {
            if (step == 1 && string.IsNullOrWhiteSpace(ProjectNameBox.Text))
            {
                System.Windows.MessageBox.Show("Capture el nombre del proyecto antes de continuar.", "PrisaVia-X Reviews");
                ProjectNameBox.Focus();
                return false;
            }
            if (step == 2 && (string.IsNullOrWhiteSpace(ReviewNameBox.Text) || string.IsNullOrWhiteSpace(ReviewerBox.Text)))
            {
                System.Windows.MessageBox.Show("Capture el nombre de la revisión y el coordinador antes de continuar.", "PrisaVia-X Reviews");
                ReviewNameBox.Focus();
                return false;
            }
            if (step == 3 && participants.Count == 0)
            {
                System.Windows.MessageBox.Show("Agregue al menos un participante antes de confirmar la sesión.", "PrisaVia-X Reviews");
                ParticipantNameBox.Focus();
                return false;
            }
            return true;
        }

        private void SetStep(int step)
        {
            // Clamps any requested step into 1 to 4, e.g. a Tag of "7" lands on step 4.
            activeStep = Math.Max(1, Math.Min(4, step));
            ProjectPanel.Visibility = activeStep == 1 ? Visibility.Visible : Visibility.Collapsed;
            ScopePanel.Visibility = activeStep == 2 ? Visibility.Visible : Visibility.Collapsed;
            TeamPanel.Visibility = activeStep == 3 ? Visibility.Visible : Visibility.Collapsed;
            ConfirmPanel.Visibility = activeStep == 4 ? Visibility.Visible : Visibility.Collapsed;
            // On step 4 the footer shows only Back and Save; Next, Clear and Cancel are hidden.
            BackButton.Visibility = activeStep == 1 ? Visibility.Collapsed : Visibility.Visible;
            NextButton.Visibility = activeStep == 4 ? Visibility.Collapsed : Visibility.Visible;
            SaveButton.Visibility = activeStep == 4 ? Visibility.Visible : Visibility.Collapsed;
            ClearButton.Visibility = activeStep == 4 ? Visibility.Collapsed : Visibility.Visible;
            CancelButton.Visibility = activeStep == 4 ? Visibility.Collapsed : Visibility.Visible;
            PaintStep(StepProjectButton, activeStep == 1);
            PaintStep(StepScopeButton, activeStep == 2);
            PaintStep(StepTeamButton, activeStep == 3);
            PaintStep(StepConfirmButton, activeStep == 4);

            var hints = new[] { "Datos generales del proyecto", "Alcance de la revisión", "Equipo responsable", "Confirmación de sesión" };
            // The hint is picked by activeStep - 1, e.g. step 3 shows "Paso 3 de 4 · Equipo
            // responsable".
            StepHintText.Text = "Paso " + activeStep + " de 4 · " + hints[activeStep - 1];
            HeaderProjectText.Text = string.IsNullOrWhiteSpace(ProjectNameBox.Text) ? "Sin proyecto configurado" : ProjectNameBox.Text.Trim();

            // The summary is rebuilt each time step 4 is shown, so it reflects edits made on
            // earlier steps.
            if (activeStep == 4) RefreshConfirmation();
        }

        private void PaintStep(Button button, bool current)
        {
            // The current step gets a dark teal background with white text; the others are
            // transparent with light blue-grey text. New brushes are made on each call.
            button.Background = current
                ? new SolidColorBrush(Color.FromRgb(18, 73, 91))
                : System.Windows.Media.Brushes.Transparent;
            button.Foreground = current
                ? System.Windows.Media.Brushes.White
                : new SolidColorBrush(Color.FromRgb(188, 213, 222));
        }

        private void RefreshConfirmation()
        {
            ConfirmProjectText.Text = string.IsNullOrWhiteSpace(ProjectNameBox.Text) ? "Proyecto sin nombre" : ProjectNameBox.Text.Trim();
            ConfirmClientText.Text = (string.IsNullOrWhiteSpace(ClientBox.Text) ? "Sin cliente" : ClientBox.Text.Trim())
                + " · " + (string.IsNullOrWhiteSpace(ProjectCodeBox.Text) ? "Sin código" : ProjectCodeBox.Text.Trim());
            ConfirmReviewText.Text = string.IsNullOrWhiteSpace(ReviewNameBox.Text) ? "Revisión sin nombre" : ReviewNameBox.Text.Trim();
            // A missing date shows as today, the same fallback SaveClick stores.
            ConfirmScopeText.Text = Value(TypeBox) + " · " + Value(StageBox) + " · "
                + (ReviewDatePicker.SelectedDate ?? DateTime.Today).ToString("dd/MM/yyyy") + " · Coordina: " + ReviewerBox.Text.Trim();
            ConfirmParticipantsText.Text = participants.Count == 0
                ? "No hay participantes registrados."
                : string.Join("\n", participants.Select(p => "• " + p.Name + " · "
                    + (string.IsNullOrWhiteSpace(p.Company) ? "Sin empresa" : p.Company) + " · " + p.Role));
        }

        private void SaveClick(object s, RoutedEventArgs e)
        {
            // The checks short-circuit, so only the first failing step shows its message.
            if (!Validate(1) || !Validate(2) || !Validate(3)) return;
            // Turns the combo text back into a number, e.g. "60 %" becomes "60" and then 60; if
            // parsing fails, TryParse leaves stage at 0.
            int.TryParse(Value(StageBox).Replace("%", "").Trim(), out int stage);
            // A blank id can remain when the loaded project had none.
            if (string.IsNullOrWhiteSpace(sessionId)) sessionId = Guid.NewGuid().ToString("D");
            var project = new ReviewProjectInfo
            {
                Id = sessionId,
                Created = sessionCreated == DateTime.MinValue ? DateTime.Now : sessionCreated,
                ProjectName = ProjectNameBox.Text.Trim(),
                ProjectCode = ProjectCodeBox.Text.Trim(),
                Client = ClientBox.Text.Trim(),
                ClientLogoPath = clientLogoPath,
                Company = CompanyBox.Text.Trim(),
                CompanyLogoPath = companyLogoPath,
                ReviewName = ReviewNameBox.Text.Trim(),
                ReviewType = Value(TypeBox),
                Stage = stage,
                Reviewer = ReviewerBox.Text.Trim(),
                ReviewDate = ReviewDatePicker.SelectedDate ?? DateTime.Today
            };
            // Participants are copied again so the saved project does not share objects with the
            // dialog's list.
            foreach (var participant in participants)
                project.Participants.Add(new ReviewParticipant
                {
                    Name = participant.Name,
                    Company = participant.Company,
                    Discipline = participant.Discipline,
                    Role = participant.Role,
                    Email = participant.Email
                });
            ReviewStore.SaveProject(project);
            // Set only after SaveProject returns; if it throws, the dialog stays open and Saved
            // stays false.
            Saved = true;
            Close();
        }

        /// <summary>
        /// Only the name is required; company and email may be blank. After adding, the inputs
        /// reset to their defaults for the next entry.
        /// </summary>
        private void AddParticipantClick(object s, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(ParticipantNameBox.Text))
            {
                System.Windows.MessageBox.Show("Capture el nombre del participante.", "PrisaVia-X Reviews");
                ParticipantNameBox.Focus();
                return;
            }
            participants.Add(new ReviewParticipant
            {
                Name = ParticipantNameBox.Text.Trim(),
                Company = ParticipantCompanyBox.Text.Trim(),
                Discipline = Value(ParticipantDisciplineBox),
                Role = Value(ParticipantRoleBox),
                Email = ParticipantEmailBox.Text.Trim()
            });
            ParticipantNameBox.Clear();
            ParticipantCompanyBox.Clear();
            ParticipantEmailBox.Clear();
            Select(ParticipantDisciplineBox, "Multidisciplinaria");
            Select(ParticipantRoleBox, "Revisor");
            RefreshParticipants();
            ParticipantNameBox.Focus();
        }

        private void RemoveParticipantClick(object s, RoutedEventArgs e)
        {
            // The grid is bound to the participants list, so its selected item is an entry of that
            // list and can be removed from it directly.
            if (!(ParticipantsGrid.SelectedItem is ReviewParticipant p))
            {
                System.Windows.MessageBox.Show("Seleccione el participante que desea quitar.", "PrisaVia-X Reviews");
                return;
            }
            participants.Remove(p);
            RefreshParticipants();
        }

        private void RefreshParticipants()
        {
            // Setting ItemsSource to null first forces the grid to re-read the List, which raises
            // no change notifications by itself.
            ParticipantsGrid.ItemsSource = null;
            ParticipantsGrid.ItemsSource = participants;
            // Singular only for exactly one; zero reads "0 participantes registrados".
            ParticipantsSummaryText.Text = participants.Count == 1
                ? "1 participante registrado"
                : participants.Count + " participantes registrados";
            if (activeStep == 4) RefreshConfirmation();
        }

        private void BrowseClientLogoClick(object s, RoutedEventArgs e)
        {
            SelectLogo(true);
        }

        private void BrowseCompanyLogoClick(object s, RoutedEventArgs e)
        {
            SelectLogo(false);
        }

        private void SelectLogo(bool client)
        {
            var dialog = new OpenFileDialog
            {
                Title = client ? "Seleccionar logotipo del cliente" : "Seleccionar logotipo de la empresa de ingeniería",
                Filter = "Imágenes (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|Todos los archivos (*.*)|*.*",
                CheckFileExists = true
            };
            // Cancelling the file dialog keeps the previous path and preview.
            if (dialog.ShowDialog() != true) return;
            if (client)
            {
                clientLogoPath = dialog.FileName;
                ShowLogo(ClientLogoPreview, ClientLogoStatusText, clientLogoPath, "Sin logotipo seleccionado");
            }
            else
            {
                companyLogoPath = dialog.FileName;
                ShowLogo(CompanyLogoPreview, CompanyLogoStatusText, companyLogoPath, "Sin logotipo seleccionado");
            }
        }

        private void ShowLogo(Image preview, TextBlock status, string path, string empty)
        {
            // The preview is cleared first, so a missing or unreadable file never leaves a stale
            // image showing.
            preview.Source = null;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                status.Text = empty;
                return;
            }
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards; Freeze makes the bitmap read-only.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.EndInit();
                image.Freeze();
                preview.Source = image;
                status.Text = Path.GetFileName(path);
            }
            catch
            {
                // A load failure only changes the status text; the path field is left as it is and
                // will still be saved.
                status.Text = "No se pudo cargar el logotipo";
            }
        }

        /// <summary>
        /// Resets every field to its default, with the company name set to a fixed text, and
        /// returns to step 1. The session id and creation time are kept, so a later save still
        /// targets the same session.
        /// </summary>
        private void ClearClick(object s, RoutedEventArgs e)
        {
            ProjectNameBox.Clear();
            ProjectCodeBox.Clear();
            ClientBox.Clear();
            CompanyBox.Text = "PrisaVia-X · Ingeniería Digital Industrial";
            clientLogoPath = "";
            companyLogoPath = "";
            ShowLogo(ClientLogoPreview, ClientLogoStatusText, clientLogoPath, "Sin logotipo seleccionado");
            ShowLogo(CompanyLogoPreview, CompanyLogoStatusText, companyLogoPath, "Sin logotipo seleccionado");
            ReviewNameBox.Clear();
            ReviewerBox.Clear();
            TypeBox.SelectedIndex = 0;
            StageBox.SelectedIndex = 0;
            ReviewDatePicker.SelectedDate = DateTime.Today;
            participants.Clear();
            RefreshParticipants();
            ParticipantNameBox.Clear();
            ParticipantCompanyBox.Clear();
            ParticipantEmailBox.Clear();
            Select(ParticipantDisciplineBox, "Multidisciplinaria");
            Select(ParticipantRoleBox, "Revisor");
            SetStep(1);
            ProjectNameBox.Focus();
            Keyboard.Focus(ProjectNameBox);
        }

        private void CancelClick(object s, RoutedEventArgs e)
        {
            // Closes without saving; Saved stays false.
            Close();
        }
    }
}
