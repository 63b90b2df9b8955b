// Stand-in for Siccity.GLTFUtility's import settings (the package can't be had here; the import is done with SharpGLTF).
using System;

namespace Siccity.GLTFUtility
{
    // Nothing is drawn here, so no shader is chosen.
    [Serializable]
    public class ShaderSettings
    {
    }

    [Serializable]
    public class AnimationSettings
    {
        public bool useLegacyClips;
        // Kept as set; every animation gives one clip holding its transform and blendshape curves.
        public bool separateBlendshapeAnimation;
    }

    [Serializable]
    public class ImportSettings
    {
        public ShaderSettings shaderOverrides = new ShaderSettings();
        public AnimationSettings animationSettings = new AnimationSettings();
    }
}
