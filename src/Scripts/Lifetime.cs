using System;
using UnityEngine;

/// <summary>
/// Raises Expired once the configured duration has passed since the object was enabled.
/// </summary>
[DisallowMultipleComponent]
public sealed class Lifetime : MonoBehaviour
{
	[Tooltip("Seconds after enabling until the object expires. Zero never expires.")]
	[Min(0f)][SerializeField] private float duration = 30f;

	private float remaining;
	private bool expired;

	public event Action Expired;

	private void OnEnable()
	{
		remaining = duration;
		expired = false;
	}

	private void Update()
	{
		if (expired || duration <= 0f)
			return;

		remaining -= Time.deltaTime;
		if (remaining > 0f)
			return;

		expired = true;
		Expired?.Invoke();
	}
}
