/*
 * Lets the user edit a list of classroom names built from a grade choice plus typed section text.
 * The list starts as a copy of the names passed in and is bound through DataContext set to the
 * dialog itself. Result is a snapshot taken whenever it is read.
 */
using System.Collections.ObjectModel;
using System.Windows;
using SkolskaNaplata.Domain;

namespace SkolskaNaplata;

public partial class ClassroomSetupDialog : Window
{
    public IReadOnlyList<string> Grades => ClassroomRules.Grades;
    public ObservableCollection<string> Classrooms { get; }
    public IReadOnlyList<string> Result => Classrooms.ToArray();

    public ClassroomSetupDialog(IEnumerable<string> classrooms)
    {
        Classrooms = new ObservableCollection<string>(classrooms);
        InitializeComponent();
        DataContext = this;
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Invalid grade or section input throws InvalidOperationException, which is shown as a
            // warning and leaves the list unchanged.
            var value = ClassroomRules.Create((string)GradeInput.SelectedItem, SectionInput.Text);
            // Names differing only in letter case count as duplicates and are skipped without any
            // message.
            if (!Classrooms.Contains(value, StringComparer.OrdinalIgnoreCase)) Classrooms.Add(value);
            SectionInput.Clear();
            SectionInput.Focus();
        }
        catch (InvalidOperationException error)
        {
            MessageBox.Show(this, error.Message, "Odeljenje", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (ClassroomList.SelectedItem is string value) Classrooms.Remove(value);
    }

    private void Save_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
