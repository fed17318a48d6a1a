using UnityEngine;

/// <summary>Alert badge shown on a button while something new waits behind it.</summary>
[DisallowMultipleComponent]
public sealed class AlertIndicator : MonoBehaviour
{
    public void SetActive(bool active)
    {
        gameObject.SetActive(active);
    }
}
