/*
 * Spawns a 3D word built by a Writer component, animates it while the timeline plays and restores
 * it when playback stops. SpawnBalloonTextLoader loads the prefab if no instance exists and hands
 * the text to SetBalloonText, which rebuilds the letters as child transforms of the static
 * balloonText object. On a play-state change, OnPlay records the word's and each letter's
 * transform and waits a frame. It then applies bobbing or physics forces, and either grows the
 * letters and bursts them into confetti or puts confetti on them directly. OnStop undoes the
 * motion and reads the recorded transforms back in the same order.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Aquifer.Flow;

namespace Aquifer.BelvoLio.Studio.UI
{
[RequireComponent(typeof(Writer))]
public class BalloonTextLoader : Singleton<BalloonTextLoader>
{
    //Letter/Word Animations
    public bool floatingLetters { get; set; }
    public bool floatingWord { get; set; }
    public bool fallingLetters { get; set; }
    public bool fallingWord { get; set; }
    /// <summary>
    /// When true, PlayEffects runs the grow-then-burst PopEffect; when false, confetti is placed on
    /// the letters at once.
    /// </summary>
    public bool pop { get; set; } = true;
    public float fallSpeed { get; set; } = 0.01f;
    public float popDuration { get; set; } = 3.0f;
    public float bobPowerVertical { get; set; } = 0.0075f;
    public float bobPowerHorizontal { get; set; } = 3.5f;
    public float bobSpeedVertical { get; set; } = 0.9f;
    public float bobSpeedHorizontal { get; set; } = 5.0f;

    //Initial Conditions
    List<Vector3> originalPositions = new List<Vector3>();
    /// <summary>
    /// In this list and in originalPositions and originalScales, index 0 holds the root word and
    /// indices 1..n hold its child letters in transform order. OnStop restores by that same order,
    /// so the letter children must stay the same between play and stop.
    /// </summary>
    List<Quaternion> originalRotations = new List<Quaternion>();
    List<Vector3> originalScales = new List<Vector3>();

    //References
    private Writer _writer;
    /// <summary>
    /// Static, so confetti spawned by any instance is collected here and destroyed on the next
    /// stop.
    /// </summary>
    public static List<GameObject> currentEffects = new List<GameObject>();
    private Coroutine popEvent;
    /// <summary>
    /// Static root of the spawned word; its child transforms are treated as the letters throughout.
    /// </summary>
    public static GameObject balloonText;
    public GameObject popEffectPrefab;

    private bool _hasSpawnedText => balloonText != null;

    void Start()
    {
        _writer = this.GetComponent<Writer>();
        SetupBalloonText();
    }

    private void OnEnable()
    {
        // Both handlers listen to the same event and each checks IsPlaying itself, so a single
        // state change runs only the matching one.
        AquiferTimelineController.OnPlayStateChange += OnPlay;
        AquiferTimelineController.OnPlayStateChange += OnStop;

        if (popEffectPrefab == null)
        {
            // Falls back to the shared confetti prefab when none was assigned in the inspector.
            popEffectPrefab = ConfettiManager.Instance.popEffect;
        }
    }

    private void OnDisable()
    {
        AquiferTimelineController.OnPlayStateChange -= OnPlay;
        AquiferTimelineController.OnPlayStateChange -= OnStop;
    }

    private void SetupBalloonText()
    {
    }

    private void SetBalloonText(string text)
    {
        Debug.Log("SetBalloonText: " + text);
        // Fetches the Writer here too, because SpawnBalloonTextLoader can call this right after
        // instantiation, before Start has cached it.
        if (!_writer)
        {
            _writer = GetComponent<Writer>();
        }

        _writer.ClearWord();
        _writer.TextBoxChange(text);
        _writer.CreateWord();
        _writer.AlignCenter = true;
        _writer.AlignLeft = false;
        _writer.AlignRight = false;
        _writer.Align();
        // Reads the writer's current scale and width so the following calls reapply them after the
        // word is rebuilt.
        float scale = _writer._scale;
        float width = _writer._width;
        _writer.Scale(1f, scale, 2f);
        _writer.width(width);
        _writer.Rotation(0.0f);
        
        if(!balloonText)
        {
            // The first call claims this object as the word root; later calls keep the existing
            // root.
            balloonText = this.gameObject;
        }

        _writer.addRigidbodyToLetters();
        _writer.RemoveRigidbodys();

        // The root and each letter get a GravityController; BobEffect later sets its
        // targetRotation on each letter.
        balloonText.gameObject.AddComponent<GravityController>();

        foreach (Transform letter in balloonText.transform)
        {
            letter.gameObject.AddComponent<GravityController>();
        }
    }

    public void SetBalloonScale(float scale)
    {
        this.gameObject.transform.localScale = new Vector3(scale, scale, scale);
    }

    public Vector3 GetTextPosition()
    {
        return _writer.transform.position;
    }

    public static BalloonTextLoader SpawnBalloonTextLoader(Vector3 loc, Quaternion rot, string text = "CELEBRATE")
    {
        Debug.Log("SpawnBalloonTextLoader");
        // A prefab is loaded from Resources only when no Instance exists; the text then goes to
        // whatever Instance returns.
        if (BalloonTextLoader.Instance == null)
        {
            balloonText = Instantiate(Resources.Load("3DBalloonTextWriter") as GameObject, loc, rot);
        }
        BalloonTextLoader.Instance.SetBalloonText(text);
        return BalloonTextLoader.Instance;
    }

    public void OnPlay()
    {
        if (AquiferTimelineController.Instance.IsPlaying)
        {
            // Nothing is animated until a word has been spawned.
            if (!_hasSpawnedText)
            {
                return;
            }

            StartCoroutine(PlayEffects());
        }
    }

    IEnumerator PlayEffects()
    {
        Debug.Log("Play Balloon Text Effects");
        // Records the root first and then each letter, giving the index layout that PopEffect and
        // OnStop depend on.
        this.originalPositions.Add(balloonText.transform.position);
        this.originalRotations.Add(balloonText.transform.rotation);
        this.originalScales.Add(balloonText.transform.localScale);
        foreach (Transform letter in balloonText.transform)
        {
            this.originalPositions.Add(letter.position);
            this.originalRotations.Add(letter.rotation);
            this.originalScales.Add(letter.localScale);
        }

        yield return new WaitForEndOfFrame();

        BobEffect();

        if (floatingLetters || fallingLetters)
        {
            LetterEffects();
        }
        if (floatingWord || fallingWord)
        {
            WordEffects();
        }

        //Pop goes the word!
        if (pop)
        {
            popEvent = StartCoroutine(PopEffect());
        }
        else
        {
            ManageConfetti(true, popEffectPrefab);
        }
    }

    void BobEffect()
    {
        // Bobbing is the default motion, used only when no floating or falling flag is set. With
        // the defaults, power falls in 0.005–0.01 and frequency in 0.8–1.0. targetRotation takes a
        // random sign with a magnitude of 2.0–5.0, and the z spin speed takes the same sign as
        // targetRotation with a magnitude of 4.5–5.5.
        if (!floatingLetters && !fallingLetters && !floatingWord && !fallingWord)
        {
            _writer.AddModuleToLetters(1);
            _writer.AddModuleToLetters(3);
            foreach (Transform letter in balloonText.transform)
            {
                letter.GetComponent<bobbingSpinning>().power = UnityEngine.Random.Range(bobPowerVertical - 0.0025f, bobPowerVertical + 0.0025f);
                letter.GetComponent<bobbingSpinning>().frequency = UnityEngine.Random.Range(bobSpeedVertical - 0.1f, bobSpeedVertical + 0.1f);
                letter.GetComponent<GravityController>().targetRotation = UnityEngine.Random.Range(-1f, 1f) > 0 ? UnityEngine.Random.Range(bobPowerHorizontal - 1.5f, bobPowerHorizontal + 1.5f) : UnityEngine.Random.Range(-bobPowerHorizontal - 1.5f, -bobPowerHorizontal + 1.5f);
                letter.GetComponent<bobbingSpinning>().rotationSpeed = letter.GetComponent<GravityController>().targetRotation > 0 ? new Vector3(0f, 0f, UnityEngine.Random.Range(bobSpeedHorizontal - 0.5f, bobSpeedHorizontal + 0.5f)) : new Vector3(0f, 0f, UnityEngine.Random.Range(-bobSpeedHorizontal - 0.5f, -bobSpeedHorizontal + 0.5f));
            }
        }
    }

    void LetterEffects()
    {
        _writer.addRigidbodyToLetters();
        foreach (Transform letter in balloonText.transform)
        {
            letter.GetComponent<Rigidbody>().useGravity = false;
            // A random direction of length 15; its vertical part is flipped so falling letters
            // push down and floating ones push up. For example, (9, 12, 0) becomes (9, -12, 0) for
            // falling letters.
            Vector3 forces = UnityEngine.Random.onUnitSphere * 15;
            if ((fallingLetters && forces.y > 0) || floatingLetters && forces.y < 0)
            {
                forces.y = forces.y * -1.0f;
            }
            letter.GetComponent<Rigidbody>().AddRelativeForce(forces);
        }
    }

    void WordEffects()
    {
        _writer.addRigidbodyToWord();
        // With gravity off, the word keeps drifting along its one random push instead of dropping.
        balloonText.GetComponent<Rigidbody>().useGravity = false;
        Vector3 forces = UnityEngine.Random.onUnitSphere * 15;
        if ((fallingWord && forces.y > 0) || floatingWord && forces.y < 0)
        {
            forces.y = forces.y * -1.0f;
        }
        balloonText.GetComponent<Rigidbody>().AddRelativeForce(forces);
    }

    IEnumerator PopEffect()
    {
        float timer = 0.0f;

        // Index 1 is the first letter's recorded scale, so every letter grows toward 1.125 times
        // that scale. For a first letter at (1, 1, 1) the target is (1.125, 1.125, 1.125), reached
        // linearly over popDuration seconds (3 by default).
        float xAdd = originalScales[1].x *0.125f;
        float yAdd = originalScales[1].y *0.125f;
        float zAdd = originalScales[1].z *0.125f;
        Vector3 targetScale = new Vector3(originalScales[1].x + xAdd, originalScales[1].y + yAdd, originalScales[1].z + zAdd);

        do
        {
            int i = 1;
            foreach (Transform letter in balloonText.transform)
            {
                // Each letter starts from its own recorded scale at index i, which begins at 1 to
                // skip the root.
                letter.localScale = Vector3.Lerp(originalScales[i], targetScale, timer / popDuration);
                i++;
            }
            timer += Time.deltaTime;
            yield return null;
        }
        while (timer < popDuration);
        ManageConfetti(true, popEffectPrefab);
        // Zero scale on the root hides the whole word once the confetti has been spawned.
        balloonText.transform.localScale = Vector3.zero;
        _writer.RemoveRigidbodys();
    }

    public void ManageConfetti(bool onLetters, GameObject effect)
    {
        Debug.Log("Final confetti effect being worked on");
        if(onLetters)
        {
            // onLetters spawns one effect per letter; otherwise a single effect goes on the root.
            foreach(Transform letter in balloonText.transform)
            {
                ApplyConfetti(letter, effect);
            }
        }
        else
        {
            ApplyConfetti(balloonText.transform, effect);
        }
    }

    void ApplyConfetti(Transform target, GameObject effect)
    {
        GameObject confettiEffect = Instantiate(effect);
        confettiEffect.transform.localScale = new Vector3(1.0f, 1.0f, 1.0f);
        // Places the effect at the top of the target's renderer bounds, half their height above
        // its position. The target must have a Renderer, or GetComponent returns null and this
        // line throws.
        confettiEffect.transform.position = new Vector3(target.position.x, target.position.y + target.GetComponent<Renderer>().bounds.size.y/2, target.position.z);
        confettiEffect.transform.localRotation = target.rotation;
        currentEffects.Add(confettiEffect);
    }

    public void OnStop()
    {
        if (!AquiferTimelineController.Instance.IsPlaying)
        {
            // A stop before any word exists, or before a Writer has been fetched, does nothing.
            if (_writer == null || !_hasSpawnedText)
            {
                return;
            }

            Debug.Log("Reset Balloon Text");
            _writer.RemoveRigidbodys();
            _writer.RemoveModules();
            // Stops a running PlayEffects or PopEffect so it cannot keep scaling letters after the
            // reset.
            StopAllCoroutines();
            popEvent = null;
            if (currentEffects.Count > 0)
            {
                foreach (GameObject effect in currentEffects)
                {
                    Destroy(effect);
                }
            }
            currentEffects.Clear();
            int i = 0;
            
            if(originalScales.Count > 0)
            {
                // Restores the root and then the letters from the recorded lists and clears them,
                // so the next play records fresh values. If play never recorded anything, the
                // empty lists skip the restore.
                balloonText.transform.localScale = originalScales[i];
                i++;
                foreach (Transform letter in balloonText.transform)
                {
                    letter.localScale = originalScales[i];
                    i++;
                }
                originalScales.Clear();
            }
            
            i = 0;
            if (originalPositions.Count > 0)
            {
                balloonText.transform.position = originalPositions[i];
                i++;
                foreach (Transform letter in balloonText.transform)
                {
                    letter.position = originalPositions[i];
                    i++;
                }
                originalPositions.Clear();
            }

            i = 0;
            if(originalRotations.Count > 0)
            {
                balloonText.transform.rotation = originalRotations[i];
                i++;
                foreach (Transform letter in balloonText.transform)
                {
                    letter.rotation = originalRotations[i];
                    i++;
                }
                originalRotations.Clear();
            }
        }
    }
}
}
