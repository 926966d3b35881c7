/*
 * Session view model for the About process, whose process mode is the localized About string.
 */
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Viewmodels;

namespace About.Viewmodels
{
    public class AboutSessionVM : BaseProcessVM
    {
        public override string ProcessMode => Strings.MainWindow_About;

        public AboutSessionVM() : base()
        {
            
        }
    }
}
