/*
 * Builds a face, head, neck and twist animation clip from CSV-style text and plays it on the
 * current model's legacy Animation component, alongside a looping idle clip. PlayAnim destroys the
 * clip it built before, makes and plays a new one, then calls SetIdle. SetIdle removes the old
 * idle, picks the current character's idle by curIdle and plays it on a separate layer. SetCurIdle
 * changes that index and reapplies the idle.
 */
using UnityEngine;
using System.IO;

public class VideoRenderAnimationMgr : MonoBehaviour
{
	// Serialized Interface
	//=======================
	[SerializeField]
	private ModelLoader modelLoader;

	[SerializeField]
	private AnimationClip idle;

	private AnimationClip animClip;
	private Animation anim;
	
    private string curFaceAnim;
    
    /// <summary>
    /// Index into the current character's AnimData; it starts at 0.
    /// </summary>
    private int curIdle;

	public void PlayAnim(string animFilePath)
	{
		// set animations to play
		if (modelLoader.CurModel.GetComponentInChildren<Animation>() == null)
		{
			// The lookup searches child objects too, but a missing component is added to the
			// model's root object.
			anim = modelLoader.CurModel.AddComponent<Animation>();
		}
		else
		{
			anim = modelLoader.CurModel.GetComponentInChildren<Animation>();
		}
		
		// This prevents animation from overriding these elements.
		string facePath				= modelLoader.GetFacePath();
		string jointPath_head		= modelLoader.GetJointPath(modelLoader.head);
		string jointPath_neck		= modelLoader.GetJointPath(modelLoader.neck);
		string jointPath_twist		= modelLoader.GetJointPath(modelLoader.twist);

        // Every call makes a new clip, so the one from the previous call is destroyed first.
        if (animClip != null) Destroy(animClip);

        // With no current character no blend shape overrides are passed.
        var blendShapeOverrides = modelLoader.curCharacter != null ? modelLoader.curCharacter.CurBlendShapeOverrides : null;
        // read the animation text from the file when the path exists, otherwise use it as the text itself
        if (File.Exists(animFilePath))
        {
            animClip = AnimationFileUtility.makeAnimFromTxt(
                animName:                   "testAnimName", 
                csvFileString:              File.ReadAllText(animFilePath), 
                prefix:                     modelLoader.blendShapePrefix, 
                facePath:                   facePath,
                headPath:                   jointPath_head,
                neckPath:                   jointPath_neck,
                twistPath:                  jointPath_twist,
                useSmoothing:               false,
                emphList:                   null,
                overrideList:               blendShapeOverrides);
        }
        else
        {
            animClip = AnimationFileUtility.makeAnimFromTxt(
                animName:                   "testAnimName", 
                csvFileString:              animFilePath, 
                prefix:                     modelLoader.blendShapePrefix, 
                facePath:                   facePath,
                headPath:                   jointPath_head,
                neckPath:                   jointPath_neck,
                twistPath:                  jointPath_twist,
                useSmoothing:               false,
                emphList:                   null,
                overrideList:               blendShapeOverrides);
        }
		
		anim.AddClip(animClip, animClip.name);
		
		curFaceAnim = animClip.name;
		
		// The face clip stays on layer 0 while idle goes on layer 1, so playing one does not stop
		// the other.
		anim.Play(animClip.name);
		
		SetIdle();
	}
	
	private void SetIdle()
	{
		if (modelLoader.CurModel.GetComponentInChildren<Animation>() == null)
		{
			anim = modelLoader.CurModel.AddComponent<Animation>();
		}
		else
		{
			anim = modelLoader.CurModel.GetComponentInChildren<Animation>();
		}
		
		// remove idle
		if (idle)
		{
			// The old idle is stopped and removed before a new one is chosen, so only one idle
			// clip stays on the component.
			anim.Stop(idle.name);
			
			if (anim.GetClip(idle.name))
			{
				anim.RemoveClip(idle);
			}
		}
		
		// get idle test asset
		if(modelLoader.curCharacter != null){
			var curCharacter = modelLoader.curCharacter;
            var anims = curCharacter.AnimData;
            // With no AnimData this returns after the old idle was already removed, leaving no
            // idle playing.
            if(anims == null || anims.Count == 0) return;
			// An out-of-range index falls back to the first entry; an entry with no clip keeps the
			// set idle.
			if(anims.Count > curIdle)
            	idle = anims[curIdle].clip ? anims[curIdle].clip : idle;
			else
            	idle = curCharacter.AnimData[0].clip ? curCharacter.AnimData[0].clip : idle;
		}
		
		// play idle
		if (idle)
		{
			anim.AddClip(idle, idle.name);
			// On layer 1 and looping, the idle keeps running while face clips are played and
			// replaced on layer 0.
			anim[idle.name].layer = 1;
			anim[idle.name].wrapMode = WrapMode.Loop;
			
			anim.Play(idle.name);
		}
	}

	public void SetCurIdle(int value)
	{
		// Setting the index reapplies the idle at once, so the choice shows on the current model
		// without another PlayAnim.
		curIdle = value;
		SetIdle();
	}
}
