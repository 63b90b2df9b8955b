/*
 * On Awake, when the app runs in render mode, switches each configured item from its preview setup
 * to its render setup; otherwise nothing changes. A config either toggles a pair of GameObjects or
 * points a hair instance and its skin attachment at render-quality assets.
 */
using Unity.DemoTeam.DigitalHuman;
using Unity.DemoTeam.Hair;
using UnityEngine;

namespace Aquifer.BelvoLio
{
    public class RenderQuality : MonoBehaviour
    {
        [SerializeField]
        private System.Collections.Generic.List<RenderQualityConfig> config;

        /// <summary>
        /// Called once from Awake, so AppMgr.CurrentAppMode must already be Render by then for the
        /// swap to happen.
        /// </summary>
        protected void SwapForRender()
        {
            if (AppMgr.CurrentAppMode == AppMgr.AppMode.Render)
            {
                foreach (var rConfig in config)
                {
                    rConfig.SwapForRender();
                }
            }
        }

        private void Awake()
        {
            SwapForRender();
        }

        [System.Serializable]
        public class RenderQualityConfig
        {
            public enum Mode
            {
                SwapGameObject,
                SwapHairInstance
            }

            public Mode SwapMode;

            //Mode.SwapGameObject
            public GameObject PreviewGameObject;
            public GameObject RenderGameobject;

            //Mode.SwapHairInstance
            public HairInstance HairInstance;
            /// <summary>
            /// Used only in SwapHairInstance mode; the GameObject fields are ignored then.
            /// </summary>
            public SkinAttachmentTarget SkinAttach;

            public HairAsset RenderHairAsset;
            public SkinAttachmentData RenderSkinData;

            public void SwapForRender()
            {
                switch (SwapMode)
                {
                    case Mode.SwapGameObject:
                        PreviewGameObject.SetActive(false);
                        RenderGameobject.SetActive(true);
                        break;
                    case Mode.SwapHairInstance:
                        // Replaces every existing strand group provider with one provider built
                        // from RenderHairAsset, with quick edit off.
                        HairInstance.strandGroupProviders = new HairInstance.GroupProvider[1] { new HairInstance.GroupProvider() { hairAsset = RenderHairAsset, hairAssetQuickEdit = false } };
                        SkinAttach.attachData = RenderSkinData;
                        break;
                    default:
                        break;
                }
            }

        }


    }
}
