/*
 * Groups a character's prefab, preview sprite, default mood, and lists of its moods, emotes and
 * look clips into one asset with no logic of its own.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Aquifer.Flow
{
    [CreateAssetMenu(fileName = "CharacterData", menuName = "Flow/Character")]
    public class CharacterData : ScriptableObject
    {
        public string characterName;
        public GameObject characterPrefab;
        public Sprite previewSprite;
        public Mood defaultMood;
        public List<Mood> Moods;
        public List<EmoteData> Emotes;
        public List<LookTrackData> Looks;
    }
}
