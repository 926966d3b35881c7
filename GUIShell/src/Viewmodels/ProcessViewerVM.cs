using SharedGUIResources.Viewmodels;

namespace GUIShell.Viewmodels
{
    /// <summary>
    /// class for the viewer GUI output
    /// </summary>
    public class ProcessViewerVM : BaseProcessVM
    {
        /// <summary>
        /// The mode string is used to match this process to its category in the controller.
        /// </summary>
        public override string ProcessMode => "Viewer";

        // Constructor for ProcessViewerVM
        public ProcessViewerVM()
        {
        }
    }
}
