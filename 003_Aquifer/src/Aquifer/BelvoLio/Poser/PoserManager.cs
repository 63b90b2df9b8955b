/*
 * Singleton that exposes the project's PoserGlobalConfig asset, assigned in the inspector.
 */
using UnityEngine;

namespace Aquifer.BelvoLio.Poser
{
    public class PoserManager : Singleton<PoserManager>
    {
        [SerializeField]
        private PoserGlobalConfig config;

        public PoserGlobalConfig Config => config;
    }
}
