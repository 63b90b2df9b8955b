/*
 * Instantiates the avatar from its prefab and keeps the instance so DestroyAvatar can remove it
 * later. Loading also resets two per-axis sign vectors.
 */
using UnityEngine;

public class SG_Avatar : SG_Singleton<SG_Avatar>
{

    GameObject mAvatarPrefabObject;
    GameObject mPlayerObject;

    public Vector3 rotationFactor; 
    public Vector3 translationFactor;

    public void LoadAvatar(GameObject avatarPrefab)
    {
        mPlayerObject = GameObject.Instantiate(avatarPrefab) as GameObject;

        var tmp = mPlayerObject.GetComponent<SG_Player>();

        // Per-axis sign multipliers: rotation keeps X and flips Y and Z, while translation flips
        // only X.
        rotationFactor = new Vector3(1, -1, -1);
        translationFactor = new Vector3(-1, 1, 1);

    }

    public void DestroyAvatar()
    {
        if (mPlayerObject != null)
        {
            GameObject.Destroy(mPlayerObject);
        }
    }
}
