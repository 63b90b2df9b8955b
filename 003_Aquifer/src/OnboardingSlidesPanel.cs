/*
 * Switches the onboarding footer between page dots and a continue button as the slides scroll.
 * Reaching slide index 2 shows the button after 0.35 s; scrolling to index 0 or 1 cancels that
 * pending reveal and restores the dots, and enabling the panel always starts with the dots.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class OnboardingSlidesPanel : MonoBehaviour
{
    [SerializeField] private GameObject dotsContainer;

    [SerializeField] private GameObject continueButton;

    [SerializeField] private Aquifer.BelvoLio.UserAuthorization userAuth;

    private void OnEnable()
    {
        continueButton.SetActive(false);
        dotsContainer.SetActive(true);
    }

    private void OnDisable()
    {
        // Stopping coroutines keeps a pending reveal from firing after the panel closes.
        StopAllCoroutines();
    }

    public void OnScrollChanged(int index)
    {
        if (index < 2)
        {
            StopAllCoroutines();
            continueButton.SetActive(false);
            dotsContainer.SetActive(true);
        }
    }

    public void OnScrollChangeEnd(int index)
    {
        if (index == 2)
        {
            StartCoroutine(ShowContinueButton());
        }
    }

    IEnumerator ShowContinueButton()
    {
        yield return new WaitForSeconds(0.35f);
        continueButton.SetActive(true);
        dotsContainer.SetActive(false);
    }

    public void OnboardingFinished()
    {
    }
}
