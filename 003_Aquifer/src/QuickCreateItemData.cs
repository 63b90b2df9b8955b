/*
 * Holds a description and a list of toolbox item names; the list is null by default.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Aquifer.Flow.UI;
using Aquifer.BelvoLio.Studio.UI;

public struct QuickCreateItemData
{
    public string description;
    public List<string> toolboxItemNames;
}
