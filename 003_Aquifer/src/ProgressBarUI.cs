/*
 * Singleton overlay panel that shows an operation's name and, in BAR style, a fill image tracking
 * OperationProgress.Progress. NewOperation opens the panel and starts a coroutine that copies the
 * progress into the fill every frame until EndOperation clears isRunning; OpenPanel alone shows
 * the panel without starting that polling.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;

public class ProgressBarUI : MonoBehaviour
{
    #region -Props-

    [Header("UI")]
    [SerializeField] private GameObject panel;
    [SerializeField] private Text nameText;
    [SerializeField] private GameObject bar;
    [SerializeField] private Image fill;

    #endregion


    public enum ProgressStyle { BLANK, BAR }


    #region -Properties-

    public static ProgressBarUI Instance { private set; get; }

    #endregion

    #region -Privates-

    private bool isRunning;
    private Coroutine fillRoutine;

    #endregion

    #region -Awake-

    private void Awake()
    {
        // The first instance registers and hides its panel; any later instance destroys its own
        // GameObject.
        if (Instance == null)
        {
            Instance = this;
            panel.SetActive(false);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    #endregion

    #region -Functions-

    public void OpenPanel(string name = "", ProgressStyle style = ProgressStyle.BAR)
    {
        // The shown fill starts at 0 for every opening; an empty name keeps the text from the
        // previous operation.
        fill.fillAmount = 0;
        OperationProgress.UpdateProgress(0);

        if (!string.IsNullOrEmpty(name))
        {
            UpdateName(name);
        }

        if(style == ProgressStyle.BLANK)
        {
            bar.SetActive(false);
        }
        else
        {
            bar.SetActive(true);
        }

        panel.SetActive(true);
    }

    /// <summary>
    /// Only hides the panel; a running fill coroutine keeps polling until EndOperation or the next
    /// NewOperation.
    /// </summary>
    public void ClosePanel()
    {
        panel.SetActive(false);
    }

    public void NewOperation(string name = "")
    {
        OpenPanel(name, ProgressStyle.BAR);

        try
        {
            // Stopping the earlier coroutine first keeps two loops from writing the same fill.
            if (fillRoutine != null)
            {
                StopCoroutine(fillRoutine);
            }
        }
        catch (System.Exception e)
        {
            Debug.Log(e.Message);
        }

        isRunning = true;
        fillRoutine = StartCoroutine(SetFill());
    }

    public void EndOperation()
    {
        panel.SetActive(false);
        isRunning = false;
    }

    IEnumerator SetFill()
    {
        while (isRunning)
        {
            try
            {
                fill.fillAmount = OperationProgress.Progress;
            }
            catch (System.Exception)
            {
            }
            yield return null;
        }
        yield return null;
    }

    public void UpdateName(string name)
    {
        nameText.text = name;
    }

    #endregion
}
