using TMPro;
using System;
using Aquifer.Core.Utilities;
using Aquifer.Firebase;
using Firebase;
using Firebase.Auth;
using Firebase.Extensions;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Aquifer.BelvoLio
{
    public class UserAuthorization : Singleton<UserAuthorization>
    {
        [Header("Debugging")]
        [SerializeField] bool debugRequireSignIn;
        [SerializeField] GameObject debugObject;
        public Text debugText;

        [Header("Scene")]
        [SerializeField] string sceneToLoad;

        [Header("Panels")]
        [SerializeField] GameObject onboardingSlidesPanel;
        [SerializeField] GameObject authPanel;
        [SerializeField] GameObject freeTrialPanel;
        [SerializeField] GameObject freeTrialThankYouPanel;
        [SerializeField] GameObject subscriptionPanel;
        [SerializeField] GameObject subscriptionThankYouPanel;
        [SerializeField] GameObject signUpFinishedPanel;
        [SerializeField] GameObject messagePanel;
        [SerializeField] GameObject loadingOverlay;
        [SerializeField] GameObject HeartbeatFailMessage;

        [Header("UI")]
        [SerializeField] TMP_InputField emailInput;
        [SerializeField] TMP_InputField passwordInput;
        [SerializeField] Button loginButton;
        [SerializeField] Button forgotPasswordButton;
        [SerializeField] string prodForgotPasswordURL;
        [SerializeField] string stagingForgotPasswordURL;
        [SerializeField] string devForgotPasswordURL;
        [SerializeField] Button createAccountButton;
        [SerializeField] Button myAccountButton;
        [SerializeField] Toggle rememberMeToggle;
        [SerializeField] string prodAccountURL;
        [SerializeField] string stagingAccountURL;
        [SerializeField] string devAccountURL;
        [SerializeField] string prodCreateAccountURL;
        [SerializeField] string stagingCreateAccountURL;
        [SerializeField] string devCreateAccountURL;
        [SerializeField] TextMeshProUGUI errorText;
        [SerializeField] TextMeshProUGUI messageText;
        [SerializeField] TextMeshProUGUI versionNumber;

        [Header("Settings")]
        public string defaultStudioKit = "TestStudioKit";

        bool requireSignIn = false;
        bool loginClicked;

        void Awake()
        {
            requireSignIn = false;
            loginButton.onClick.AddListener(OnLoginPressed);
            forgotPasswordButton.onClick.AddListener(OnPasswordForgotPressed);
            createAccountButton.onClick.AddListener(OnCreateAccountPressed);
            myAccountButton.onClick.AddListener(OnMyAccountPressed);
            
            passwordInput.inputType = TMP_InputField.InputType.Password;

            errorText.text = "";
            debugObject.SetActive(false);
            versionNumber.text = "v" + Application.version;
            
            InitUserAuthPanel();
        }
        
        void OnEnable()
        {
            
        }

        private void OnDisable()
        {
            AuthorizationService.Instance.Auth.StateChanged -= AuthStateChanged;
        }

        private void InitUserAuthPanel()
        {
            ShowAuthPanel();
            FirebaseApp.CheckAndFixDependenciesAsync().ContinueWithOnMainThread(task =>
            {
                if (task.Result == DependencyStatus.Available)
                    InitializeFirebase();
                else
                {
                    Debug.LogError("Could not resolve all Firebase dependencies: " + task.Result);
                }
            });
        }

        private void InitializeFirebase()
        {
            AppVersionChecker.Initialized = true;
            if (PlayerPrefs.HasKey("email"))
            {
                emailInput.text = PlayerPrefs.GetString("email");
                UnityEngine.CrashReportHandler.CrashReportHandler.SetUserMetadata("Email", emailInput.text);
            }
            else
            {
                AuthorizationService.Instance.Auth.SignOut();
            }

            if (requireSignIn)
                SignOut();

            StartCoroutine(AuthFirebase());
        }
        System.Collections.IEnumerator AuthFirebase()
        {

            var checkAppVersionTask = AuthorizationService.Instance.CheckAppVersionAsync();
            yield return new WaitUntil(() => checkAppVersionTask.IsCompleted);

            if (checkAppVersionTask.IsFaulted || checkAppVersionTask.IsCanceled)
            {
                UnityEngine.Debug.LogError("Failed to check app version");
                yield break;
            }

            var checkAppVersionResult = checkAppVersionTask.Result;

            if (checkAppVersionResult.upgradeRequired)
            {
                Singleton<Aquifer.BelvoLio.Studio.UI.UpdaterUI>.Instance.DisplayUpdateReady(checkAppVersionResult.recommendedVersion);
                yield break;
            }
            else
            {
                if (AppMgr.CurrentAppMode != AppMgr.AppMode.Render)
                {
                    AuthorizationService.Instance.Auth.StateChanged -= AuthStateChanged;
                    AuthorizationService.Instance.Auth.StateChanged += AuthStateChanged;
                    AuthStateChanged(this, null);
                }
            }

            var checkSgKeyTask = AuthorizationService.Instance.CheckSgKeyAsync();
            yield return new WaitUntil(() => checkSgKeyTask.IsCompleted);
        }

        void AuthStateChanged(object sender, System.EventArgs eventArgs)
        {
            FirebaseUser currentUser = AuthorizationService.Instance.Auth.CurrentUser;
            if (currentUser != AuthorizationService.Instance.User)
            {
                bool SignedIn = currentUser != null && currentUser != AuthorizationService.Instance.User;
                if (SignedIn)
                {
                    isLoggingIn();
                    HandleSignInSuccess(currentUser);
                } else
                {
                    AuthorizationService.Instance.User = currentUser;
                    StartCoroutine(AuthFirebase());
                }
            }
        }

        private void HandleSignInSuccess(FirebaseUser currentUser)
        {
            AuthorizationService.Instance.User = currentUser;
            Debug.Log("Signed in " + currentUser.UserId);
            global::Firebase.Analytics.FirebaseAnalytics.SetUserId(currentUser.UserId);
            AttemptTagUserPlatform();
            PlayerPrefs.SetString("email", currentUser.Email);
            if (PlayerPrefs.HasKey(currentUser.UserId))
            {
                PlayerPrefs.SetInt(currentUser.UserId, PlayerPrefs.GetInt(currentUser.UserId) + 1);
                global::Firebase.Analytics.FirebaseAnalytics.LogEvent("AppSubLogin", "TotalLogins", PlayerPrefs.GetInt(currentUser.UserId));
            }
            else
            {
                PlayerPrefs.SetInt(currentUser.UserId, 1);
                global::Firebase.Analytics.FirebaseAnalytics.LogEvent("AppFirstLogin");
                UserEventTracker.ThrowUserEvent("AppLogin");
            }

            //  FIREBASE EVENT: Login
            if (PlayerPrefs.HasKey("email"))
            {
                PlayerPrefs.SetString("email", currentUser.Email);
            }
            try
            {
                AquiferFirebaseAnalytics.Instance.SendLoginEvent();
            }
            catch (Exception e)
            {
                Debug.Log("Analytics call Failed! " + e);
            }

            LoadNextScene();
        }

        private void AttemptTagUserPlatform()
        {
            if (PlayerPrefs.HasKey("taggedPlatform") || Application.isEditor)
                return;
            UserEventTracker.ThrowUserEvent(Application.platform.ToString());
            PlayerPrefs.SetInt("taggedPlatform", 1);
        }

        void OnLoginPressed()
        {
            loginClicked = true;
            errorText.text = "";
            AuthUser();
        }
        
        public void AuthUser(string email = null, string password = null, Action authenticationSuccessCallback = null)
        {
            if (email == null)
                email = emailInput.text;
            if(password == null)
                password = passwordInput.text;
            
            UnityEngine.CrashReportHandler.CrashReportHandler.SetUserMetadata("Email", email);
            
            AuthorizationService.Instance.Auth.SignInWithEmailAndPasswordAsync(email, password).ContinueWithOnMainThread(task =>
            {
                if (task.IsCanceled || task.IsFaulted)
                {
                    HandleAuthError(task.Exception);
                    return;
                }

                FirebaseUser newUser = task.Result.User;
                // The state-changed handler may have taken this sign-in already.
                if (newUser != AuthorizationService.Instance.User)
                    HandleSignInSuccess(newUser);
                
                authenticationSuccessCallback?.Invoke();
                
                Debug.LogFormat("User signed in successfully: {0} ({1})",
                    newUser.DisplayName, newUser.UserId);

                return;
            });

        }

        private void HandleAuthError(AggregateException exception)
        {
            FirebaseException fireBaseException = exception.Flatten().InnerExceptions[0] as FirebaseException;
            errorText.text = fireBaseException != null ? fireBaseException.Message : "Unknown error occurred.";
            ResetAuthPanel();
        }

        void ResetAuthPanel()
        {
            loginButton.interactable = true;
            loginButton.GetComponentInChildren<TextMeshProUGUI>().text = "Log in";
            passwordInput.interactable = true;
            emailInput.interactable = true;
            passwordInput.placeholder.GetComponent<TextMeshProUGUI>().text = "Please enter your password...";
        }

        void OnPasswordForgotPressed()
        {
			var clickLink = "";
#if STAGING_BUILD
			if(Application.isEditor) // shouldn't end up in prod with this
				clickLink = devForgotPasswordURL;
			else
            	clickLink = stagingForgotPasswordURL;
#else
			clickLink = prodForgotPasswordURL;
#endif
			Application.OpenURL(clickLink);
        }
        
        void OnCreateAccountPressed()
        {
			var clickLink = "";
#if STAGING_BUILD
			if(Application.isEditor)
				clickLink = devCreateAccountURL;
			else
            	clickLink = stagingCreateAccountURL;
#else
			clickLink = prodCreateAccountURL;
#endif
			Application.OpenURL(clickLink);
        }

        void OnMyAccountPressed()
        {
			var clickLink = "";
#if STAGING_BUILD
			if(Application.isEditor)
				clickLink = devAccountURL;
			else
            	clickLink = stagingAccountURL;
#else
			clickLink = prodAccountURL;
#endif
			Application.OpenURL(clickLink);
        }

        void SignOut()
        {
            AuthorizationService.Instance.Auth.SignOut();
            ResetAuthPanel();
        }

        void ShowAuthPanel()
        {
            onboardingSlidesPanel.SetActive(false);
            authPanel.SetActive(true);
            freeTrialPanel.SetActive(false);
            freeTrialThankYouPanel.SetActive(false);
            subscriptionPanel.SetActive(false);
            subscriptionThankYouPanel.SetActive(false);
            messagePanel.SetActive(false);
            loadingOverlay.SetActive(false);
            HeartbeatFailMessage.SetActive(PlayerPrefs.GetString("HeartBeatFail") == "FAIL");
        }

        void LoadNextScene()
        {
            SceneManager.LoadScene(sceneToLoad);
        }

        private void isLoggingIn()
        {
            loginButton.interactable = false;
            loginButton.GetComponentInChildren<TextMeshProUGUI>().text = "Logging in";
            passwordInput.interactable = false;
            emailInput.interactable = false;
            passwordInput.placeholder.GetComponent<TextMeshProUGUI>().text = "*********";
        }

        private void OnDestroy()
        {
            AuthorizationService.Instance.Auth.StateChanged -= AuthStateChanged;
        }
    }
}
