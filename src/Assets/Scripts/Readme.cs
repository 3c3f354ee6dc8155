/*
 * Holds data for a readme asset: style sheets for common, dark and light themes, an icon, a title,
 * an array of linked text sections and a layout flag.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class Readme : ScriptableObject
{
    public StyleSheet commonStyle;
    public StyleSheet darkStyle;
    public StyleSheet lightStyle;
    public Texture2D icon;
    public string title;

    [System.Serializable]
    public class Section
    {
        public string heading;
        public string text;
        public string linkText;
        public string url;
    }

    public Section[] sections;
    public bool loadedLayout;
}
