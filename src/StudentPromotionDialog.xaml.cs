/*
 * Prepares a class promotion for active students, sorted by classroom, then last name, then first
 * name. Each row proposes ClassroomRules.Next for the student's current classroom and is ticked
 * only when such a next classroom exists. Options merges the given classrooms, current ones and
 * proposed ones for the grid's drop-down. After a true DialogResult, the caller reads Result,
 * which maps each ticked student id to the chosen classroom.
 */
using System.Collections.ObjectModel;
using System.Windows;
using SkolskaNaplata.Application;
using SkolskaNaplata.Core;
using SkolskaNaplata.Domain;

namespace SkolskaNaplata;

public partial class StudentPromotionDialog
{
    public ObservableCollection<PromotionRow> Rows { get; }
    public IReadOnlyList<string> Options { get; }
    /// <summary>
    /// Rebuilt on every read from the current row state, so it reflects edits made in the grid.
    /// </summary>
    public IReadOnlyDictionary<Guid, string> Result
        => Rows.Where(r => r.Apply).ToDictionary(r => r.Id, r => r.Proposed);

    public StudentPromotionDialog(IEnumerable<StudentData> students, IEnumerable<string> classrooms)
    {
        var ordered = students.Where(s => s.IsActive).OrderBy(s => s.Classroom).ThenBy(s => s.LastName).ThenBy(s => s.FirstName).ToArray();
        var next = ordered.Select(s => ClassroomRules.Next(s.Classroom)).OfType<string>();
        // Distinct keeps the first spelling it meets, so casing from the supplied classrooms wins
        // over student and proposed values that differ only in case.
        Options = classrooms.Concat(ordered.Select(s => s.Classroom)).Concat(next).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v).ToArray();
        // When Next returns null, the proposal falls back to the current classroom and Apply
        // starts false.
        Rows = new ObservableCollection<PromotionRow>(ordered.Select(s =>
            new PromotionRow(s.Id, s.FirstName + " " + s.LastName, s.Classroom, ClassroomRules.Next(s.Classroom) ?? s.Classroom, ClassroomRules.Next(s.Classroom) is not null)));
        InitializeComponent();
        // Set in code after InitializeComponent because the named column exists only after that
        // call.
        ProposedColumn.ItemsSource = Options;
        DataContext = this;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Saving requires at least one ticked row, so Result is never empty after a true
        // DialogResult.
        if (!Rows.Any(r => r.Apply))
        {
            MessageBox.Show(this, "Označite najmanje jednog učenika.", "Prelazak učenika", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        DialogResult = true;
    }
}

/// <summary>
/// Id, Name and Current are fixed. Proposed and Apply change through SetField so the grid sees
/// edits.
/// </summary>
public sealed class PromotionRow(Guid id, string name, string current, string proposed, bool apply) : ObservableObject
{
    private string _proposed = proposed;
    private bool _apply = apply;
    public Guid Id { get; } = id;
    public string Name { get; } = name;
    public string Current { get; } = current;
    public string Proposed { get => _proposed; set => SetField(ref _proposed, value); }
    public bool Apply { get => _apply; set => SetField(ref _apply, value); }
}
