using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// this is a generic loading script, that can be applied in many loading scenarios
/// this will leave a black panel and a loading icon spinning until all registered
/// work owners have reported that their work has ended
/// </summary>
public class LoadingPanel : MonoBehaviour
{
    [SerializeField]
    private GameObject panel;

    /// <summary>
    /// Static and shared by every panel. An owner added twice must be removed twice before loading
    /// ends.
    /// </summary>
    static List<object> taskOwners = new List<object>();

    public static void WorkStarted(object owner) => taskOwners.Add(owner);
    /// <summary>
    /// Removes only one entry; an owner that never started is ignored.
    /// </summary>
    public static void WorkEnded(object owner) => taskOwners.Remove(owner);
    public static bool IsLoading() => taskOwners.Count > 0;

    void Update()
    {
        // Polled each frame so the panel follows the owner list without callbacks.
        panel.SetActive(IsLoading());
    }
}
