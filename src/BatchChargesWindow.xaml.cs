namespace SkolskaNaplata;

public partial class BatchChargesWindow
{
    public BatchChargesWindow(BatchChargesViewModel model)
    {
        InitializeComponent();
        DataContext = model;
        model.Completed += Complete;
        // The model can outlive this window; unsubscribing stops a later Completed from setting
        // DialogResult on a closed window.
        Closed += (_, _) => model.Completed -= Complete;
    }

    private void Complete() => DialogResult = true;
}
