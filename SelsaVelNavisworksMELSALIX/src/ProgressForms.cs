/*
 * Two fixed-size modal dialogs for editing progress data. One collects free-text notes, and the
 * other picks a color for each level in ProgressStore.Levels. Both close through their buttons'
 * DialogResult values, and the caller reads Notes or Colors afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SelsaVel.Navisworks.MELSALIX
{
    internal sealed class NotesForm : Form
    {
        /// <summary>
        /// Surrounding whitespace is removed, so notes made only of spaces read as an empty string.
        /// </summary>
        internal string Notes
        {
            get { return notes.Text.Trim(); }
        }
        private readonly TextBox notes = new TextBox();
        internal NotesForm(string title, string current)
        {
            Text = title; Width = 470; Height = 260; StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            Controls.Add(new Label { Left = 20, Top = 18, Width = 410, Text = "Observaciones de la actualización:" });
            // A null starting text is shown as an empty box.
            notes.SetBounds(20, 45, 410, 110); notes.Multiline = true; notes.ScrollBars = ScrollBars.Vertical; notes.Text = current ?? "";
            Controls.Add(notes);
            Button ok = new Button { Left = 260, Top = 170, Width = 80, Text = "Guardar", DialogResult = DialogResult.OK };
            Button cancel = new Button { Left = 350, Top = 170, Width = 80, Text = "Cancelar", DialogResult = DialogResult.Cancel };
            Controls.Add(ok); Controls.Add(cancel); AcceptButton = ok; CancelButton = cancel;
        }
    }

    internal sealed class ColorsForm : Form
    {
        internal readonly Dictionary<int, Color> Colors;
        internal ColorsForm(Discipline d, Dictionary<int, Color> colors)
        {
            // The form works on a copy, so picks made before Cancel never reach the caller's
            // dictionary. The incoming dictionary needs a key for every level in Levels, or the
            // indexing below throws.
            Colors = new Dictionary<int, Color>(colors);
            Text = "Colores · " + ModuleInfo.Title(d); Width = 420; Height = 390; StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; int y = 25;
            foreach (int p in ProgressStore.Levels)
            {
                Controls.Add(new Label { Left = 25, Top = y + 8, Width = 150, Text = p + " % de avance" });
                // Tag keeps the level so the shared click handler knows which entry to update.
                // Rows start at y 25 and step by 52, so the fifth row sits at 233, above the
                // buttons at 292.
                Button b = new Button { Left = 190, Top = y, Width = 170, Height = 34, BackColor = Colors[p], Tag = p, Text = "Seleccionar color" };
                b.Click += (s, e) => {
                    Button btn = (Button)s;
                    using (ColorDialog dlg = new ColorDialog { Color = Colors[(int)btn.Tag], FullOpen = true })
                        if (dlg.ShowDialog() == DialogResult.OK) { Colors[(int)btn.Tag] = dlg.Color; btn.BackColor = dlg.Color; }
                };
                Controls.Add(b);
                y += 52;
            }
            Button ok = new Button { Left = 190, Top = 292, Width = 80, Text = "Guardar", DialogResult = DialogResult.OK };
            Button cancel = new Button { Left = 280, Top = 292, Width = 80, Text = "Cancelar", DialogResult = DialogResult.Cancel };
            Controls.Add(ok); Controls.Add(cancel); AcceptButton = ok; CancelButton = cancel;
        }
    }
}
