/*
 * Draws a brief beam between two world points. Initialize clones the template's line renderer
 * prefab under this object, plus optional start and end effect prefabs. SetEndpoints stores the
 * points and places everything, and Update then pulses the width, reapplies the points and scrolls
 * the texture each frame. If Initialize returns false, line stays null and both Update and
 * UpdateVisual do nothing.
 */
using UnityEngine;

public sealed class RetroBeamChainSegment : MonoBehaviour
{
	private GameObject beamStart;
	private GameObject beamEnd;
	private LineRenderer line;

	private float textureScrollSpeed;
	private float textureLengthScale;

	private float originalWidth;
	private float pulsedWidth;
	private float pulseSpeed;
	private float pulseProgress;
	private bool pulseExpanding = true;
	private Vector3 start;
	private Vector3 end;
	private Material lineMaterial;

	/// <summary>
	/// The segment destroys itself half a second after creation, whatever its caller does.
	/// </summary>
	private void Awake() => Destroy(gameObject, .5f);

	private void OnDestroy()
	{
		if (lineMaterial != null)
		{
			Destroy(lineMaterial);
		}
	}

	public bool Initialize(RetroArsenal.RetroBeamStatic template)
	{
		if (template == null || template.beamLineRendererPrefab == null)
		{
			return false;
		}

		var beam = Instantiate(template.beamLineRendererPrefab, transform);
		beam.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);

		line = beam.GetComponent<LineRenderer>();
		if (line == null)
		{
			Destroy(beam);
			return false;
		}

		line.useWorldSpace = true;
		line.positionCount = 2;
		// Reading material gives this renderer its own instance, which OnDestroy frees.
		lineMaterial = line.material;

		textureScrollSpeed = template.textureScrollSpeed;
		// The floor keeps the division in UpdateVisual away from zero.
		textureLengthScale = Mathf.Max(.0001f, template.textureLengthScale);

		originalWidth = line.startWidth;
		pulsedWidth = originalWidth * template.widthMultiplier;
		pulseSpeed = template.pulseSpeed;

		beamStart = template.beamStartPrefab != null ? Instantiate(template.beamStartPrefab, beam.transform) : null;
		beamEnd = template.beamEndPrefab != null ? Instantiate(template.beamEndPrefab, beam.transform) : null;
		
		return true;
	}

	public void SetEndpoints(Vector3 worldStart, Vector3 worldEnd)
	{
		start = worldStart;
		end = worldEnd;
		UpdateVisual();
	}

	private void Update()
	{
		if (line == null)
		{
			return;
		}

		pulseProgress += Time.deltaTime * pulseSpeed * (pulseExpanding ? 1f : -1f);
		if (pulseProgress >= 1f)
		{
			pulseProgress = 1f;
			pulseExpanding = false;
		}
		else if (pulseProgress <= 0f)
		{
			pulseProgress = 0f;
			pulseExpanding = true;
		}

		// Sin of progress times pi is 0 at both ends and 1 at 0.5, so with width 1 and multiplier
		// 2 the width peaks at 2 mid-cycle.
		var width = Mathf.Lerp(originalWidth, pulsedWidth, Mathf.Sin(pulseProgress * Mathf.PI));
		line.startWidth = width;
		line.endWidth = width;
		UpdateVisual();

		line.material.mainTextureOffset -= new Vector2(Time.deltaTime * textureScrollSpeed, 0f);
	}

	private void UpdateVisual()
	{
		if (line == null)
		{
			return;
		}

		line.SetPosition(0, start);
		line.SetPosition(1, end);

		if (beamStart != null)
		{
			beamStart.transform.position = start;
			// When both points are equal there is no direction, so rotation is left unchanged.
			if (end != start)
			{
				beamStart.transform.LookAt(end);
			}
		}

		if (beamEnd != null)
		{
			beamEnd.transform.position = end;
			if (end != start)
			{
				beamEnd.transform.LookAt(start);
			}
		}

		var distance = Vector3.Distance(start, end);
		// Tiling grows with length, so a 10-unit beam with length scale 2 repeats the texture 5
		// times.
		line.material.mainTextureScale = new Vector2(distance / textureLengthScale, 1f);
	}
}
