// Stand-in for UnityEngine.UI.Dropdown (engine not available here): options, clamped value, caption, events; no popup list.
namespace UnityEngine.UI
{
    public class Dropdown : DropdownStandIn<Text>
    {
        protected override void SetLabel(Text label, string text) => label.text = text;
    }
}
