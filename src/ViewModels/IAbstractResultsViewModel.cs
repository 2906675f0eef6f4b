namespace TrainingManager.ViewModels
{
    /// <summary>
    /// Marks a view model that ValidationResultObject can validate.
    /// </summary>
    public interface IAbstractResultsViewModel
    {
    }
}
