using TMPro;
using UnityEngine;

namespace Aquifer.BelvoLio.Studio.UI
{
	/// <summary>
	/// The panel that tells the user to update the app; UserAuthorization shows it when the backend
	/// says this version must be upgraded.
	/// </summary>
	public class UpdaterUI : Singleton<UpdaterUI>
	{
		[SerializeField] private GameObject updatePanel;
		[SerializeField] private TMP_Text versionText;

		public void DisplayUpdateReady(string recommendedVersion)
		{
			versionText.text = recommendedVersion;
			updatePanel.SetActive(true);
		}
	}
}
