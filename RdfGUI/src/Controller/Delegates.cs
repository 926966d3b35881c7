/*
 * Declares two event handler signatures whose only argument is the raising object.
 */
namespace RdfGUI.Controller
{
	public delegate void InitialisedEventHandler(object sender);
    public delegate void UIRefreshHandler(object sender);
}
