/// <summary>
/// The templates side-menu entry; its settings come from Pages, and DesktopManager shows the
/// templates on the StudioKitPage.
/// </summary>
public class TemplatePage : Pages
{
}
