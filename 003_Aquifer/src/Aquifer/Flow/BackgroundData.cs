/*
 * Applies a background preset to a UI Image and its AspectRatioFitter. A sprite brings its image
 * type and the aspectFit ratio; no sprite clears the image and resets the ratio to 1. The color
 * applies either way.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Aquifer.Flow {
    [CreateAssetMenu(fileName = "BackgroundData", menuName = "Data/Background")]
    public class BackgroundData : ScriptableObject {

        public BackgroundPreset background;
        public float aspectFit;

        public void SetBackground(Image image, AspectRatioFitter aspectFitter) {
            if (background.sprite != null) {
                image.sprite = background.sprite;
                aspectFitter.aspectRatio = aspectFit;
                image.type = background.type;
            } else {
                image.sprite = null;
                aspectFitter.aspectRatio = 1;
            }

            image.color = background.color;
        }
    }
}
