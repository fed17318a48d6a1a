using UnityEngine;

/// <summary>Marks a text showing an action's name, so DisplayInput doesn't take it for the binding text.</summary>
[DisallowMultipleComponent]
public sealed class InputNameText : MonoBehaviour
{
}
