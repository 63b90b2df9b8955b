/*
 * A UI button that signs out the current user and then loads the scene named in sceneToLoad.
 */
using UnityEngine;
using Firebase.Auth;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class UserSignOutButton : MonoBehaviour
{
    [SerializeField] private string sceneToLoad;

    private Button button;
    // Start is called before the first frame update
    void Start()
    {
        button = GetComponent<Button>();
        button.onClick.AddListener(SignOutCurrentUser);
    }

    private void SignOutCurrentUser()
    {
        // Sign-out completes its call before the scene load begins.
        FirebaseAuth.DefaultInstance.SignOut();

        SceneManager.LoadScene(sceneToLoad);
    }
}
