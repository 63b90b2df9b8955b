/*
 * Plays animator triggers chosen by tag. Start caches the Animator and initializes the tag config.
 * DoEmphasis trims the tag, looks up its trigger and starts a coroutine that waits for the delay,
 * then sets the trigger.
 */
using System.Collections;
using UnityEngine;

namespace Aquifer.Core.Animation
{
    [RequireComponent(typeof(Animator))]
    public class RealtimeAnimationController : MonoBehaviour
    {
        [SerializeField] private AnimationTagConfig _animationTagConfig;
        
        protected Animator animator;
        
        protected virtual void Start()
        {
            animator = GetComponent<Animator>();
            
            // Without a config the component turns itself off and skips Init.
            if (!_animationTagConfig)
            {
                enabled = false;
                Debug.LogError("Missing AnimationTagConfig assigned.");
                return;
            }

            _animationTagConfig.Init();
        }

        public void DoEmphasis(string tag, float delay)
        {
            // Only leading and trailing whitespace is removed, so " nod " matches a "nod" mapping.
            if (_animationTagConfig.TryGetValue(tag.Trim(), out var animTrigger))
            {
                Debug.LogFormat("Emphasis found key: {0} -> {1}", tag, animTrigger);
                // Add delay between when speech audio starts so the humans don't skip this animation
                StartCoroutine(EmphasizeOnDelay(animTrigger, delay));
            }
            else
            {
                Debug.LogWarning("No emphasis mapping for: " + tag);
            }
        }

        private IEnumerator EmphasizeOnDelay(string animTriggerName, float delay)
        {
            // Each call runs its own coroutine, so overlapping calls each fire their trigger. The
            // wait uses scaled game time.
            yield return new WaitForSeconds(delay);
            animator.SetTrigger(animTriggerName);
        }
    }
}
