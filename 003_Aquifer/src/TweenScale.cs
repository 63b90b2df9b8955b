using UnityEngine;
using System.Collections;
using DG.Tweening;

public class TweenScale : MonoBehaviour
{
	
	public bool ignoreTimeScale;
	
	//Scale From/To
	public enum TweenTypes {ScaleFrom, ScaleTo};
	/// <summary>
	/// Vector3.zero marks "not yet captured", so an object whose real scale is zero gets recaptured
	/// on every enable.
	/// </summary>
	[SerializeField]private Vector3 originalScale = Vector3.zero;
	[Space]
	public TweenTypes tweenType;
	public Ease easeType = Ease.OutCubic;
	public float initialDelay;
	
	//SCALE SINGLE AXIS
	public bool setX;
	public float xAmount;
	public bool setY;
	public float yAmount;
	
	//Fun extra; WHY NOT? :D
	public bool setZ;	
	public float zAmount;
	
	//How long until the transition completes?
	public float tweenTime;
	public float delayTime;
	public bool pingPong;
	
	//Whats the delay time until the tween plays backwards?
	[Space]
	public float backDelayTime;
	//scale back time
	public float tweenBackTime;
	
	//Choose an ease type
	public Ease easeBackType = Ease.InCubic;
	//DisableOnComplete?
	[SerializeField] private bool disableOnTweenBack;
	[Space][SerializeField] private bool disableOnTweenComplete;
	[SerializeField] private GameObject disableObject;


	//Call tween on enable
	void OnEnable ()
    {
		//Set the origin scale if it has not been set yet
		if(originalScale == Vector3.zero)
        {
			originalScale = transform.localScale;
		}
		else
        {
			//otherwise, reset it to its initial scale
			transform.localScale = originalScale;
		}

		//If this tween is a scale from tween, be sure to set the values in the scale axis arrays based on their bools
		if(tweenType == TweenTypes.ScaleFrom)
        {
			// ScaleFrom jumps to the chosen axis values right away, before initialDelay, so the
			// object never shows at full size first.
			transform.localScale = new Vector3(setX ? xAmount : transform.localScale.x, 
			                                   setY ? yAmount : transform.localScale.y, 
			                                   setZ ? zAmount : transform.localScale.z);
		}

		StartCoroutine(InitTween());

	}

	IEnumerator InitTween ()
    {
		// This wait follows Time.timeScale even when ignoreTimeScale is set; only the tween itself
		// uses unscaled time.
		yield return new WaitForSeconds (initialDelay);

		TweenParams tween = new TweenParams ();

		//Set the tween ease
		tween.SetEase (easeType);

		//Add the tween delay
		tween.SetDelay (delayTime);

		//Disable on complete?
		if (disableOnTweenComplete) {
			tween.OnComplete (DisableGameObject);
		}

		if (pingPong) {
			// Two Yoyo loops play forward then back once, so pingPong here is one round trip,
			// not an endless one.
			tween.SetLoops (2, LoopType.Yoyo);
		}

		if (ignoreTimeScale)
			tween.SetUpdate (true);
		
		if (tweenType == TweenTypes.ScaleTo)
        {
			//If the Scale to bools are true, set the values in their axis arrays; otherwise, keep the current axis value
			Vector3 scaleTo = new Vector3 (
				                  setX ? xAmount : transform.localScale.x,
				                  setY ? yAmount : transform.localScale.y,
				                  setZ ? zAmount : transform.localScale.z);

			transform.DOScale (scaleTo, tweenTime).SetAs (tween);

		} else if (tweenType == TweenTypes.ScaleFrom) {
			//Scale back to the original size we have set in OnEnable
			transform.DOScale (originalScale, tweenTime).SetAs (tween);
			
		}// END SCALE FROM
       
	}// END TWEEN SCALE

    //Call to tween this element backwards
    public void ScaleOut ()
    {
		TweenParams tween = new TweenParams ();

		//Set the tween ease
		tween.SetEase (easeBackType);

		//Add the tween delay
		tween.SetDelay (backDelayTime);

		if (disableOnTweenBack) {
			tween.OnComplete (DisableGameObject);
		}
		
		//If the Scale to bools are true, set the values in their axis arrays; otherwise, keep the current axis value
		Vector3 scaleBack = new Vector3 (
			                    setX ? xAmount : transform.localScale.x,
			                    setY ? yAmount : transform.localScale.y,
			                    setZ ? zAmount : transform.localScale.z);
		
		// Axes left unset keep their current scale, so with no axis flags this tween changes
		// nothing but still fires OnComplete.
		transform.DOScale (scaleBack, tweenBackTime).SetAs(tween);
		
	}//END TWEEN SCALE NEG

	void DisableGameObject ()
    {
		if(disableObject == null)
			gameObject.SetActive(false);
		else
			disableObject.SetActive(false);
	}
	
	void OnDisable()
    {
		// Stops a pending InitTween so a tween cannot start after the object is disabled.
		StopAllCoroutines ();
		transform.DOKill();
	}
}
