using TMPro;

namespace Aquifer.BelvoLio.Studio.UI
{
	/// <summary>
	/// The dropdown of voices on a face track; VoiceSelectionItemSpinner finds it from its rows.
	/// </summary>
	public class VoiceSelectionDropdown : TMP_Dropdown
	{
	}
}
