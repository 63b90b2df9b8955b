/*
 * Dropdown user menu that shows the signed-in user's display name and toggles its background and
 * buttons. It closes when the pointer leaves or when any button is clicked. Logout signs out of
 * Firebase and loads the login scene.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using Firebase.Auth;
using UnityEngine.SceneManagement;
using FbxFileUtils;

public class UserMenu : MonoBehaviour, IPointerExitHandler
{
    public GameObject menuBackground;
    public GameObject buttonsContainer;

    public CollapsibleArrows userButton;

    public TextMeshProUGUI userName;


    void Awake()
    {
        userName.text = UserStorage.auth.CurrentUser.DisplayName;
    }

    public void SwitchUserMenuState()
    {
        // Each object flips on its own, so the two stay in step only if they start in the same
        // state.
        menuBackground.SetActive(!menuBackground.activeSelf);
        buttonsContainer.SetActive(!buttonsContainer.activeSelf);
    }

    public void HelpClicked() {
        Debug.Log("Help!");
        CloseUserMenu();
    }
    public void AccountClicked() {
        Debug.Log("Yep. This is your account.");
        CloseUserMenu();
    }
    public void LogoutClicked() {
        // The menu is closed before signing out and switching scenes.
        CloseUserMenu();
        FirebaseAuth.DefaultInstance.SignOut();
        SceneManager.LoadScene("UserLogin");
    }
    public void CloseUserMenu()
    {
        menuBackground.SetActive(false);
        buttonsContainer.SetActive(false);
        userButton.SetArrows(true);

    }

    public void OnPointerExit(PointerEventData eventData)
    {
        CloseUserMenu();
    }
}
