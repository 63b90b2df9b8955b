// Stand-in for the 3-D balloon-text asset's Writer (asset not available here): one child object per letter, laid out in a line, each with its renderer (no mesh).
using System.Collections.Generic;
using UnityEngine;

public class Writer : MonoBehaviour
{
    public string text = "";
    public float _scale = 1f;
    public float _width = 1f;
    public bool AlignLeft;
    public bool AlignCenter = true;
    public bool AlignRight;

    readonly List<Transform> letters = new List<Transform>();
    Vector3 letterScale = Vector3.one;
    float rotation;

    public void TextBoxChange(string newText) => text = newText ?? "";

    public void CreateWord()
    {
        ClearWord();
        for (int i = 0; i < text.Length; i++)
        {
            if (char.IsWhiteSpace(text[i])) continue;
            var letter = new GameObject(text[i].ToString(), typeof(MeshRenderer));
            letter.transform.SetParent(transform, false);
            letter.transform.localPosition = new Vector3(i * _width, 0f, 0f);
            letter.transform.localScale = letterScale;
            letters.Add(letter.transform);
        }
        Align();
    }

    public void ClearWord()
    {
        foreach (Transform t in letters) if (t != null) { t.SetParent(null, false); Destroy(t.gameObject); }
        letters.Clear();
    }

    public void Align()
    {
        if (letters.Count == 0) return;
        float span = (text.Length - 1) * _width;
        float start = AlignLeft ? 0f : AlignRight ? -span : -span / 2f;
        for (int i = 0, k = 0; i < text.Length; i++)
        {
            if (char.IsWhiteSpace(text[i])) continue;
            Transform t = letters[k++];
            if (t != null) t.localPosition = new Vector3(start + i * _width, 0f, 0f);
        }
    }

    public void Scale(float x, float y, float z)
    {
        letterScale = new Vector3(x, y, z);
        foreach (Transform t in letters) if (t != null) t.localScale = letterScale;
    }

    public void width(float w)
    {
        _width = w;
        Align();
    }

    public void Rotation(float angle)
    {
        rotation = angle;
        foreach (Transform t in letters) if (t != null) t.localRotation = Quaternion.Euler(0f, rotation, 0f);
    }

    // The asset's letter modules; each adds a motion behaviour to every letter.
    public void AddModuleToLetters(int module)
    {
        foreach (Transform t in letters)
            if (t != null && t.GetComponent<bobbingSpinning>() == null) t.gameObject.AddComponent<bobbingSpinning>();
    }

    public void RemoveModules()
    {
        foreach (Transform t in letters)
            if (t != null) foreach (bobbingSpinning b in t.GetComponents<bobbingSpinning>()) Destroy(b);
    }

    public void addRigidbodyToLetters()
    {
        foreach (Transform t in letters)
            if (t != null && t.GetComponent<Rigidbody>() == null) t.gameObject.AddComponent<Rigidbody>();
    }

    public void addRigidbodyToWord()
    {
        if (GetComponent<Rigidbody>() == null) gameObject.AddComponent<Rigidbody>();
    }

    public void RemoveRigidbodys()
    {
        foreach (Transform t in letters)
            if (t != null) foreach (Rigidbody r in t.GetComponents<Rigidbody>()) DestroyImmediate(r);
        foreach (Rigidbody r in GetComponents<Rigidbody>()) DestroyImmediate(r);
    }
}
