/*
 * Makes this object follow a target transform's position every frame and shows or hides a sprite
 * to signal interaction.
 */
using UnityEngine;

public class CharacterLatcher : MonoBehaviour
{
    [SerializeField] private Transform characterToLatch;
    [SerializeField] private GameObject sprite;

    public Transform CharacterToLatch => characterToLatch;

    public void Init(Transform characterTrans)
    {
        characterToLatch = characterTrans;
    }
    
    private void Update()
    {
        // Until Init or the inspector supplies a target, the object stays where it is.
        if (characterToLatch != null)
        {
            transform.position = characterToLatch.transform.position;
        }
    }

    public void ToggleInteraction(bool active)
    {
        sprite.SetActive(active);
    }
}
