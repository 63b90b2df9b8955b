/*
 * Each frame polls background task progress. While any task is below 1.0 it shows a loading panel
 * and disables the listed buttons. Once every polled task reaches 1.0 it hides the panel and
 * enables them again. The progressStarted and completed flags make show and hide run once per
 * batch, and TasksError takes the completion path.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Aquifer.BelvoLio.Studio;

public class ResembleUIController : Singleton<ResembleUIController>
{
    public GameObject loadingPanel;
    public List<Button> buttonsToDisable;

    private bool progressStarted;
    private bool completed;
    /// <summary>
    /// Counts tasks found at 1.0 or above, compared with the number of polled tasks.
    /// </summary>
    private float allTasksComplete;

    private Dictionary<string, float> currentTasks = new Dictionary<string, float>();
    private string currentName;
    private float currentProgress;

    void Update()
    {
        Dictionary<string, float> latestTasks = BackgroundTaskUtility.PollAllTaskProgress();

        // An empty poll does nothing, so the panel and buttons keep their current state.
        if (latestTasks.Count > 0)
        {
            bool sameKey = true;
            foreach (string key in latestTasks.Keys)
            {
                if (!currentTasks.ContainsKey(key) || currentTasks[key] > latestTasks[key])
                {
                    sameKey = false;
                    break;
                }
            }

            // A new key, a lower value or a changed count marks a new batch, and clearing
            // completed lets it be processed again.
            if (currentTasks.Count == 0 || currentTasks.Count != latestTasks.Count || !sameKey)
            {
                currentTasks = latestTasks;
                completed = false;
            }

            if (!completed)
            {
                allTasksComplete = 0;
                // The loop stops at the first unfinished task, so completion needs every task at
                // 1.0. For example, {a:1, b:0.4} counts 1 and reports b at 40/100.
                foreach (string key in latestTasks.Keys)
                {
                    if (latestTasks[key] < 1.0f)
                    {
                        currentName = key;
                        currentProgress = latestTasks[key];
                        TasksStarted();
                        break;
                    }
                    else
                    {
                        ++allTasksComplete;
                    }
                }

                if (allTasksComplete == latestTasks.Count)
                    TasksComplete();
            }
        }
    }

    private void TasksStarted()
    {
        if(!progressStarted)
        {
            Debug.Log("Resemble: Tasks started");
            completed = false;
            progressStarted = true;

            loadingPanel.SetActive(true);
            foreach (Button button in buttonsToDisable)
            {
                button.interactable = false;
            }

            // Clears the selection so a disabled button doesn't keep focus.
            EventSystem.current.SetSelectedGameObject(null);
        }

        TasksInProgress();
    }

    private void TasksInProgress()
    {
        Debug.Log("Resemble: Tasks in progress - " + currentName + " " + ((int)(currentProgress * 100)).ToString() + "/100");
    }

    private void TasksComplete()
    {
        Debug.Log("Resemble: All tasks complete");

        // The guard stops repeated calls, including from TasksError, from toggling the UI again.
        if (!completed)
        {
            completed = true;
            progressStarted = false;

            loadingPanel.SetActive(false);
            foreach (Button button in buttonsToDisable)
            {
                button.interactable = true;
            }
        }
    }

    public void TasksError()
    {
        Debug.Log("Resemble: Error detected");
        TasksComplete();
    }
}
