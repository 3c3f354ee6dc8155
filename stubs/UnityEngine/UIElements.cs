// Stand-in for the Unity engine (UI Toolkit): plain state only, draws nothing.
namespace UnityEngine.UIElements
{
    public class StyleSheet : ScriptableObject { }
}
