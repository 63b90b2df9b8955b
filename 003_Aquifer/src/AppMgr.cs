/*
 * Acts as the app-wide singleton holding studio kit selection, the static app mode and
 * subscription tier, and the admin flag. Awake marks admins from the stored email and starts
 * fetching the subscription tier from a Firebase callable function. One frame after Start, it runs
 * a once-per-day heartbeat POST whose reply either records the date or signs the user out. Studio
 * kits load through AddressablesLoader by location, asset reference or name, with a wait message
 * shown only in User mode.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.AddressableAssets;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Aquifer.Flow;
using Aquifer;
using Aquifer.Firebase;
using System;
using System.Linq;


using Firebase.Extensions;
using Firebase.Functions;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.CrashReportHandler;

public class AppMgr : Singleton<AppMgr>
{
	public StudioKitData DefaultStudioKit;
	public StudioKitData OverrideStudioKit;

	//Overrides Default Behavior in Studio Kit
	[UnityEngine.Header("Overrides(in editor behaviours)")]
	[SerializeField]
	public FlowData DefaultFlow;
	[SerializeField]
	public List<FlowData> presetFlowData { get { return AddressablesLoader.currentStudioKit.presetFlowData; } }

	[SerializeField]
	public UIStateData OverrideInitialState;
	[SerializeField]
	private bool loadKitAtStart;
	public bool isAdmin;

	public enum AppMode
	{
		User,
		Render,
		Production,
		Player
	}

	//Denotes which version the App is in
	public static AppMode CurrentAppMode = AppMode.User;

	/// <summary>
	/// The integer returned by the server is cast straight to this enum, so member order matters: 0
	/// Uninitialized, 1 Basic, 2 Standard, 3 Pro, 4 Enterprise.
	/// </summary>
	public enum ESubscriptionTier
	{
		Uninitialized,
		Basic,
		Standard,
		Pro,
		Enterprise
	}

	public static ESubscriptionTier SubscriptionTier = ESubscriptionTier.Uninitialized;


    public override void Awake()
	{
		base.Awake();
		CheckForAdmin();
		StartCoroutine(GetSubscriptionTier());
	}

	/// <summary>
	/// Bridges the Firebase task to a coroutine: the continuation runs on the main thread and
	/// raises isDone, which WaitUntil polls. On a faulted call the tier is left unchanged, so it
	/// stays Uninitialized on first run; a response of "3" sets Pro.
	/// </summary>
	public IEnumerator GetSubscriptionTier()
	{
		bool isDone = false;
		CallGetSubscriptionTier().ContinueWithOnMainThread(task =>
		{
			if (task.IsFaulted)
			{
				Debug.LogError(task.Exception.Message);
				foreach (Exception exception in task.Exception.InnerExceptions)
				{
					if (exception is FunctionsException)
					{
						var e = (FunctionsException)exception;
						Debug.LogError(exception.Message);
					}
				}
				isDone = true;
				return;
			}

			Debug.Log("calling response recieved " + task.Result.Data);
			SubscriptionTier = (ESubscriptionTier)(int.Parse(task.Result.Data.ToString()));
			isDone = true;
		});
		
		// Reached after both the success and fault branches, so SubscriptionTierResponse runs once
		// the call settles.
		yield return new WaitUntil(()=>isDone);
		SubscriptionTierResponse(SubscriptionTier);
	}

	private Task<HttpsCallableResult> CallGetSubscriptionTier() {
		FirebaseFunctions functions = FirebaseFunctions.GetInstance(AuthorizationService.Instance.FirebaseAppInstance);
		var function = functions.GetHttpsCallable("getSubscriptionTier");
		return function.CallAsync();
  }

	public void SubscriptionTierResponse(ESubscriptionTier tier)
	{
		Debug.Log(string.Format("SubscriptionTier = {0}",tier));
	}

	IEnumerator Start()
	{
		yield return null;
		HeartBeat();
	}

	public void CheckForAdmin()
    {
		// isAdmin is only ever set to true here; an empty or non-matching email leaves its current
		// value.
		var adminEmail = PlayerPrefs.GetString("email");
		if (!string.IsNullOrEmpty(adminEmail))
		{
			if (adminEmail.Contains("@studio.example"))
			{
				isAdmin = true;
			}
		}
	}

	/// <summary>
	/// Updates the last time player heart-beat when logged in (once per day)
	/// </summary>
	public void HeartBeat()
	{
		try
		{
			// The last heartbeat is stored as a DateTime.ToBinary string; if it is missing or
			// can't be parsed, the exception is logged and the call goes ahead.
			if (
				DateTime.FromBinary(Convert.ToInt64(PlayerPrefs.GetString("lastHeartBeat"))).Date ==
				DateTime.Today)
			{
				Debug.Log("Already did the heartbeat today.");
				return;
			}
		}
		catch (Exception e)
		{
			Debug.Log(e);
		}

		string email = PlayerPrefs.GetString("email");
		StartCoroutine(MakeHeartBeatCall(email.ToLower()));
	}

	private struct HeartbeatParam
	{
		public string email;
	}

	IEnumerator MakeHeartBeatCall(string userEmail)
	{
		// Without a stored email no request is made and lastHeartBeat is not updated, so the check
		// repeats on the next Start.
		if (string.IsNullOrEmpty(userEmail))
		{
			Debug.Log("Can't check heartbeat with null email!!");
			yield break;
		}

		var json = JsonUtility.ToJson(new HeartbeatParam() {email = userEmail});
		var bodyRaw = new System.Text.UTF8Encoding().GetBytes(json);
		var url = "https://functions.studio.example/heartbeat";
		UnityWebRequest req = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST);
		req.uploadHandler = new UploadHandlerRaw(bodyRaw);
		req.downloadHandler = new DownloadHandlerBuffer();
		req.SetRequestHeader("Content-Type", "application/json");
		yield return req.SendWebRequest();
		// Only network errors are treated as failures here; an HTTP error reply still falls
		// through to the body checks.
		if (req.isNetworkError)
		{
			Debug.Log("Error While Sending: " + req.error);
		}
		else
		{
			Debug.Log("Received: " + req.downloadHandler.text);
			// "invalid" must be tested before "valid", because any body containing "invalid" also
			// contains "valid"; swapping them would record a pass for a rejected user.
			if (req.downloadHandler.text.Contains("invalid"))
			{
				LogUserOut();
			}
			else if (req.downloadHandler.text.Contains("valid"))
			{
				// The next HeartBeat compares this timestamp's date to today, so a call on a later
				// day triggers a new request.
				PlayerPrefs.SetString("lastHeartBeat", DateTime.Now.ToBinary().ToString());
				PlayerPrefs.SetString("HeartBeatFail", "PASS");
			}
			else if (req.downloadHandler.text.Contains("not found"))
			{
				LogUserOut();
			}
		}
	}

	public void LogUserOut()
	{
		Firebase.Auth.FirebaseAuth.DefaultInstance.SignOut();
		SceneManager.LoadScene("UserLogin");
		PlayerPrefs.SetString("HeartBeatFail", "FAIL");
	}

	/// <summary>
	/// Uses the input stream location to load a studioKit of the same name from AddressableAssets
	/// </summary>
	/// <param name="location"></param>
	public void LoadStudioKit(IResourceLocation location)
	{
		StartCoroutine(LoadKitAsync(location));
	}

	public void LoadStudioKit(AssetReference kitRef)
	{
		StartCoroutine(LoadKitAsync(kitRef));
	}

	/// <summary>
	/// Tags crash reports with the location's primary key after loading; the wait message shows
	/// that key as its detail.
	/// </summary>
	IEnumerator LoadKitAsync(IResourceLocation location)
	{
		if (AppMgr.CurrentAppMode == AppMgr.AppMode.User)
		{
			MessageBox.Instance.CreateWaitMessage("Loading StudioKit", "", location.PrimaryKey);
		}
		
		yield return AddressablesLoader.GetStudioKit(location);

		if (AppMgr.CurrentAppMode == AppMgr.AppMode.User)
		{
			MessageBox.Instance.DisableMessage();
		}

		CrashReportHandler.SetUserMetadata("LoadedStudioKit", location.PrimaryKey);
	}

    /// <summary>
    /// Unlike the other overloads, this one shows no kit name and sets no crash-report metadata.
    /// </summary>
    IEnumerator LoadKitAsync(AssetReference kitRef)
    {
		if (AppMgr.CurrentAppMode == AppMgr.AppMode.User)
		{
			MessageBox.Instance.CreateWaitMessage("Loading StudioKit", "", "");
		}

		yield return AddressablesLoader.GetStudioKit(kitRef);
		
		if (AppMgr.CurrentAppMode == AppMgr.AppMode.User)
		{
			MessageBox.Instance.DisableMessage();
		}
	}

	public IEnumerator LoadKitAsync(string kitName)
	{
		if (AppMgr.CurrentAppMode == AppMgr.AppMode.User)
		{
			MessageBox.Instance.CreateWaitMessage("Loading StudioKit", "", kitName);
		}
		yield return AddressablesLoader.GetStudioKit(kitName);
		
		if (AppMgr.CurrentAppMode == AppMgr.AppMode.User)
		{
			MessageBox.Instance.DisableMessage();
		}

		CrashReportHandler.SetUserMetadata("LoadedStudioKit", kitName);
	}


	/// <summary>
	/// The override kit always replaces the current kit; otherwise the default is applied only when
	/// nothing is loaded, so an already loaded kit is kept.
	/// </summary>
	void LoadStudioKit()
	{
		if (OverrideStudioKit!=null)
		{
			AddressablesLoader.currentStudioKit = OverrideStudioKit;
			Debug.Log("Loading studioKit from override: " + OverrideStudioKit.name);
			return;
		}
		
		if (AddressablesLoader.currentStudioKit == null)
			AddressablesLoader.currentStudioKit = DefaultStudioKit;
	}
	
	public static void SetRenderMode()
	{
		CurrentAppMode = AppMode.Render;
	}
}
