using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Aquifer.BelvoLio.Studio.UI
{
    /// <summary>
    /// Waits for a tier other than Uninitialized, then stays active only for tiers at or below Basic and
    /// hides itself for higher ones.
    /// </summary>
    public class HideOnRenderAccessible : MonoBehaviour
    {
        private void OnEnable()
        {
            StartCoroutine(AwaitSubscriptionStatus());
        }

        private IEnumerator AwaitSubscriptionStatus()
        {
            // Polls every half second while the tier reads Uninitialized; if it never leaves it, the
            // object is never hidden.
            while (AppMgr.SubscriptionTier == AppMgr.ESubscriptionTier.Uninitialized)
            {
                yield return new WaitForSeconds(0.5f);
            }

            this.gameObject.SetActive(AppMgr.SubscriptionTier <= AppMgr.ESubscriptionTier.Basic);
        }
    }
}
