/*
 * Hosts the student import preview for a view model supplied by the caller and keeps the grid and
 * model in step. The constructor hooks the model's Completed event and row changes, selects the
 * first row when one is available, and asks before the window closes with unsaved input. Closed
 * undoes those hooks. The Excel template, Excel load and paste buttons gather a file path or
 * clipboard text and hand it to the model, which does the actual parsing and saving.
 */
using System.Windows;
using Microsoft.Win32;

namespace SkolskaNaplata;

public partial class StudentImportWindow
{
    private readonly StudentImportViewModel _model;

    public StudentImportWindow(StudentImportViewModel model)
    {
        InitializeComponent();
        DataContext = _model = model;
        // Selects the first row when rows already exist; -1 means no selection for an empty
        // preview.
        PreviewGrid.SelectedIndex = model.Rows.Count > 0 ? 0 : -1;

        model.Completed += Complete;
        System.Collections.Specialized.NotifyCollectionChangedEventHandler rowsChanged = (_, _) =>
        {
            // Reselects only when the grid has lost its selection, for example after the rows are
            // replaced, so a row the user picked stays selected.
            if (PreviewGrid.SelectedItem is null && model.Rows.Count > 0)
            {
                PreviewGrid.SelectedIndex = 0;
            }
        };
        model.Rows.CollectionChanged += rowsChanged;
        Closing += (_, e) =>
        {
            // No prompt when a Result exists, when no session is active, or when the source text
            // is blank, since then nothing unsaved would be lost.
            if (model.Result is not null || !model.SessionIsActive || string.IsNullOrWhiteSpace(model.SourceText))
            {
                return;
            }

            if (MessageBox.Show(
                    this,
                    "Uvoz nije sačuvan. Želite li da odbacite pregled i zatvorite prozor?",
                    "Nesačuvani uvoz",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                // Any answer other than Yes cancels the close and keeps the preview open.
                e.Cancel = true;
            }
        };
        Closed += (_, _) =>
        {
            // The model is passed in and can outlive this window; unsubscribing stops a later
            // Completed from setting DialogResult on a closed window, which WPF rejects, and later
            // row changes from reaching its grid.
            model.Completed -= Complete;
            model.Rows.CollectionChanged -= rowsChanged;
            // Clears the pasted or loaded text on the shared model once this window is gone.
            model.SourceText = "";
        };
    }

    /// <summary>
    /// Setting DialogResult closes a modal window and returns true to the caller's ShowDialog.
    /// </summary>
    private void Complete() => DialogResult = true;

    private void Template_Click(object sender, RoutedEventArgs e)
    {
        // With OverwritePrompt off, the dialog gives no warning for an existing file name, so that
        // case is left to SaveExcelTemplate.
        var dialog = new SaveFileDialog
        {
            Title = "Sačuvajte šablon u novu Excel datoteku",
            Filter = "Excel radna sveska (*.xlsx)|*.xlsx",
            FileName = "ucenici-sablon.xlsx",
            AddExtension = true,
            DefaultExt = ".xlsx",
            OverwritePrompt = false
        };

        if (dialog.ShowDialog(this) == true)
        {
            _model.SaveExcelTemplate(dialog.FileName);
        }
    }

    private void LoadExcel_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Izaberite Excel datoteku učenika",
            Filter = "Excel radna sveska (*.xlsx)|*.xlsx",
            CheckFileExists = true
        };

        if (dialog.ShowDialog(this) == true)
        {
            _model.LoadExcel(dialog.FileName);
        }
    }

    private void Paste_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!Clipboard.ContainsText())
            {
                _model.SetStatus("Nema kopiranog teksta. Kopirajte ćelije iz Excela zajedno sa zaglavljem.", true);
                return;
            }

            var text = Clipboard.GetText();
            // The length check comes before the assignment so oversized clipboard text never
            // reaches the model's SourceText.
            if (text.Length > Domain.StudentImportText.MaximumCharacters)
            {
                _model.SetStatus("Kopirani tekst je prevelik. Izaberite manji opseg ćelija.", true);
                return;
            }

            _model.SourceText = text;
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            // Clipboard access can throw ExternalException while the clipboard is held elsewhere;
            // this reports it as a status error instead of crashing.
            _model.SetStatus("Kopirani tekst trenutno nije dostupan. Ponovo kopirajte ćelije i pokušajte opet.", true);
        }
    }
}
