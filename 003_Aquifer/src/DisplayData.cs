/*
 * Base asset for anything shown with a name, a multi-line description and a preview sprite; the
 * fields are serialized for the Inspector, readable by any code and settable only by subclasses.
 */
using UnityEngine;

public class DisplayData : ScriptableObject
{
    [SerializeField]
    protected string m_DisplayName;

    public string DisplayName
    {
        get { return m_DisplayName; }
        protected set => m_DisplayName = value;
    }

    [SerializeField]
    [TextArea]
    protected string m_Description;

    public string Description
    {
        get { return m_Description; }
        protected set => m_Description = value;
    }

    [SerializeField]
    protected Sprite m_PreviewImage;

    public Sprite PreviewImage
    {
        get { return m_PreviewImage; }
        protected set => m_PreviewImage = value;
    }
}
