using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using UnityEngine.UI;
using Aquifer.BelvoLio.Studio;
using Aquifer.BelvoLio.Studio.UI;
using TMPro;

public class ProsodyScriptUI : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI templateTitle;
    [SerializeField]
    private Transform lineItemParent;
    [SerializeField]
    private GameObject uiItemPrefab;

    List<ScriptLineItemUI> lineItemUIs = new List<ScriptLineItemUI>();

    /// <summary>
    /// Shows the name of the template that the script lines were generated from.
    /// </summary>
    /// <param name="name"></param>
    public void SetTitle(string name)
    {
        templateTitle.text = name;        
    }

    /// <summary>
    /// Destroys the UI to not obstruct each use of the this menu. 
    /// </summary>
    public void ClearItems()
    {
        // Destroy is deferred to the end of the frame, so the old items still exist while new ones
        // are created.
        for(int i = 0; i < lineItemUIs.Count; ++i)
        {
            Destroy(lineItemUIs[i].gameObject);
        }
        lineItemUIs.Clear();
    }

    /// <summary>
    /// Instantiate in each of the ui components to use on the start of the demo recording.
    /// </summary>
    /// <param name="lines"></param>
    public void ItemSetup(List<SceneWizard.LineData> lines)
    {
        // Earlier lines are cleared first, so calling this again never adds duplicates.
        ClearItems();

        for (int i = 0; i < lines.Count; ++i)
        {
            ScriptLineItemUI item = Instantiate(uiItemPrefab, lineItemParent, false).GetComponent<ScriptLineItemUI>();
            item.RegisterLineData(lines[i]);
            // Numbers start at 1 for display: three lines show as 1, 2 and 3.
            item.SetItemNumber(i+1);
            lineItemUIs.Add(item);
        }
    }

    /// <summary>
    /// Hides this panel.
    /// </summary>
    public void Close()
    {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Stops the preview audio, and uses character index 0 (characters that take lines are constantly moved out the
    /// way based on who is taking dialog) and starts the recording process.
    /// </summary>
    public void StartAutoGenerate()
    {
        SceneWizard.Instance.StopPreviewAudio();
        // Passes the eye-lock entry for the character-local-left slot as the speaker slot.
        SceneWizard.Instance.StartAutoGenerate(Aquifer.Flow.EyeLockLocation.NarrowStageLeft, false);
        Close();
    }
}
