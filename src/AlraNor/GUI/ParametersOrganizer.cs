using System.Windows.Input;

namespace Zenlelio.Micro.AlraNor.GUI
{
    /// <summary>
    /// Keeps the commands of the pipeline tab in step with the selected function.
    /// </summary>
    public static class ParametersOrganizer
    {
        /// <summary>
        /// Called when the selected function changes, which decides whether its settings can be
        /// applied; the commands bound in the tab ask again whether they can run.
        /// </summary>
        public static void OnSaveLoadConditionsChanged()
        {
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
