using UnityEngine;
using DG.Tweening;

public class TweenPos : MonoBehaviour 
{
	public enum TweenDirection {Horizontal, Vertical};
	public TweenDirection tweenDirection;
	//You can adjust the "amount" of tweening by changing this value
	public float amount;
	public float tweenTime;
	
	public float delayTime;
	
	//do you want the tween to go back and forth?
	public bool pingPong;

	//For tweening all the way back to the original position
	public float tweenBackTime;

	public bool disableOnTweenBack;
	//the object that will be diabled once the tween back completed. If null, this gameobject will be disabled instead
	public GameObject disableObject;
	
	//Tween types for going to and from a set position
	public enum TweenTypes {MoveTo, MoveFrom};
	public TweenTypes tweenType;
	
	//Do you want to tween on start?
	public bool tweenOnEnable = true;
	
	//Choose an ease type
	public Ease easeType = Ease.OutCubic;
	public Ease easeBackType = Ease.InCubic;
	
	//internal use
	RectTransform rectT;
	
	Vector2 originAnchorPos;

	private void Awake()
    {
		//get the RectTransform attached to this gameObject (can only be used with UI elements)
		rectT = GetComponent<RectTransform>();
        // Captured once in Awake, so every later TweenToPos restarts from the layout position
        // rather than from wherever a previous tween left the element.
        originAnchorPos = rectT.anchoredPosition;
		
	}
	
	void OnEnable ()
    {
		TweenToPos();
	}
	

	public void TweenToPos ()
    {
        // Snapping back first means re-enabling mid-tween never compounds offsets; "amount" is an
        // absolute anchored coordinate, not a delta.
        rectT.anchoredPosition = originAnchorPos;

        TweenParams tween = new TweenParams().SetDelay(delayTime).SetEase(easeType);
		
		//if the tween is to go back and forth
		if(pingPong)
        {
			// A loop count of -1 repeats forever, so this tween only ends through DOKill in
			// OnDisable or OnDestroy.
			tween.SetLoops(-1, LoopType.Yoyo);
		}
		
		//Vertical or Horizontal tween?
		if(tweenDirection == TweenDirection.Horizontal)
        {
			//TweenTypes...
			if(tweenType == TweenTypes.MoveTo)
            {
				rectT.DOAnchorPosX(amount, tweenTime).SetAs(tween);
			}
			else if (tweenType == TweenTypes.MoveFrom)
            {
				// From() starts at "amount" and moves to the current anchored position, which was
				// just reset to the origin.
				rectT.DOAnchorPosX(amount, tweenTime).SetAs(tween).From();
			}
		}
		else if(tweenDirection == TweenDirection.Vertical)
        {
			//TweenTypes...
			if(tweenType == TweenTypes.MoveTo)
            {
				rectT.DOAnchorPosY(amount, tweenTime).SetAs(tween);
			}
			else if (tweenType == TweenTypes.MoveFrom)
            {
				rectT.DOAnchorPosY(amount, tweenTime).SetAs(tween).From();
			}
		}
		
	}

	//for tweening back to the original position
	public void BackToPreTweenPos ()
    {
        // Uses easeType, not easeBackType, and applies no delay.
        TweenParams tween = new TweenParams().SetEase(easeType);
		
		if(disableOnTweenBack)
        {
			tween.OnComplete(DisableGameObject);
		}
		
		//Vertical or Horizontal tween?
		if(tweenDirection == TweenDirection.Horizontal)
        {
			//TweenTypes...
			if(tweenType == TweenTypes.MoveTo)
            {
				rectT.DOAnchorPosX(originAnchorPos.x, tweenBackTime).SetAs(tween);
			}
			else if (tweenType == TweenTypes.MoveFrom)
            {
				
				// For MoveFrom, "back" means returning to the off-screen start value "amount"
				// rather than to the origin.
				rectT.DOAnchorPosX(amount, tweenBackTime).SetAs(tween);
			}
		}
		else if(tweenDirection == TweenDirection.Vertical)
        {
			//TweenTypes...
			if(tweenType == TweenTypes.MoveTo)
            {
				rectT.DOAnchorPosY(originAnchorPos.y, tweenBackTime).SetAs(tween);
			}
			else if (tweenType == TweenTypes.MoveFrom)
            {
				rectT.DOAnchorPosY(amount, tweenBackTime).SetAs(tween);
			}
		}
	}

	void DisableGameObject ()
    {
		if(disableObject == null)
        {
			gameObject.SetActive(false);
		}
		else
        {
			disableObject.SetActive(false);
		}
	}

	void OnDisable()
    {
		// Killing on disable stops a running tween from writing to an inactive object; OnEnable
		// starts a fresh one.
		rectT.DOKill();
	}

	void OnDestroy ()
    {
		rectT.DOKill ();
	}
	
}
