// Stand-in for TextMesh Pro's TMP_Dropdown (package not available here): options, clamped value, caption, events; no popup list.
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Dropdown : DropdownStandIn<TMP_Text>
    {
        protected override void SetLabel(TMP_Text label, string text) => label.text = text;
    }
}
