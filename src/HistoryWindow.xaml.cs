/*
 * Shows a list of change entries as the window's data context and selects the first row when the
 * list is not empty.
 */
using System.Collections.Generic;
using System.Windows;
using SkolskaNaplata.Domain;

namespace SkolskaNaplata
{
    public partial class HistoryWindow : Window
    {
        public HistoryWindow(IReadOnlyList<ChangeEntry> history)
        {
            InitializeComponent();
            DataContext = history;
            if (history.Count > 0) HistoryGrid.SelectedIndex = 0;
        }
    }
}
