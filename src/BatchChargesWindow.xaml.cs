// SKELETON: to be written (issue 5).
using System.Windows;
namespace SkolskaNaplata;
public partial class BatchChargesWindow : Window
{
    public BatchChargesWindow(BatchChargesViewModel model) { DataContext = model; }
}
