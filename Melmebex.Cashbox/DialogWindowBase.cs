/// <summary>
/// Dialog
/// </summary>
internal class DialogWindowBase : ObservableObject
{
    private bool? _dialogResult;

    /// <summary>
    /// Dialog Result
    /// </summary>
    public bool? DialogResult
    {
        get => _dialogResult;
        set
        {
            _dialogResult = value;
            // Raised on every assignment, even when the value is unchanged.
            RaisePropertyChanged(nameof(DialogResult));
        }
    }
}
