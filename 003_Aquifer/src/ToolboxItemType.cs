/*
 * Explicit values 0 through 6 keep each number fixed even if members move.
 */
using UnityEngine;

public enum ToolboxItemType
{
    Camera = 0,
    Look = 1,
    Body = 2,
    Face = 3,
    Mood = 4,
    Emote = 5,
    Audio = 6,
}
