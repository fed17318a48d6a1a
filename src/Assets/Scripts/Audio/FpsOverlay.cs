using UnityEngine;

public sealed class FpsOverlay : MonoBehaviour
{
	private const int HistorySeconds = 20;
	private const float PanelWidth = 230f;
	private const float PanelHeight = 112f;
	private const float DetailsHeight = 84f;
	private const float GraphHeight = 68f;

	private readonly float[] fpsHistory = new float[HistorySeconds];
	private bool isVisible;
	private bool showLevelDetails;
	private int historyCount;
	private int historyWriteIndex;
	private int framesInBucket;
	private float bucketElapsed;
	private float smoothedFps;
	private Texture2D pixelTexture;
	private GUIStyle fpsStyle;
	private GUIStyle captionStyle;
	private GUIStyle detailStyle;

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
	private static void Create()
	{
		// Keep the diagnostics singleton across level loads instead of allowing duplicates.
		if (FindAnyObjectByType<FpsOverlay>() != null)
		{
			return;
		}

		// This service has no scene-specific references, so make one instance available for the whole game session.
		var overlayObject = new GameObject("FPS Overlay");
		DontDestroyOnLoad(overlayObject);
		overlayObject.AddComponent<FpsOverlay>();
	}

	private void Update()
	{
		if (Input.GetKeyDown(KeyCode.F3))
		{
			isVisible = !isVisible;
			if (isVisible)
			{
				// Start a fresh timeline when the player opens the overlay under the current settings.
				ResetSamples();
			}
		}

		if (!isVisible)
		{
			// While hidden, nothing is sampled and F4 is ignored. Reopening starts a new history.
			return;
		}

		if (Input.GetKeyDown(KeyCode.F4))
		{
			showLevelDetails = !showLevelDetails;
		}

		var delta = Time.unscaledDeltaTime;
		// A zero delta would make the rate infinite, so such frames are skipped and never counted
		// in the bucket.
		if (delta <= 0f)
		{
			return;
		}

		var currentFps = 1f / delta;
		// A short moving average keeps the number readable without hiding sustained frame rate drops.
		smoothedFps = smoothedFps <= 0f ? currentFps : Mathf.Lerp(smoothedFps, currentFps, 1f - Mathf.Exp(-8f * delta));
		framesInBucket++;
		bucketElapsed += delta;

		if (bucketElapsed < 1f)
		{
			return;
		}

		// Store one completed real-time sample per second for the rolling graph.
		fpsHistory[historyWriteIndex] = framesInBucket / bucketElapsed;
		historyWriteIndex = (historyWriteIndex + 1) % HistorySeconds;
		// The count stops at HistorySeconds, and after that each write overwrites the oldest
		// sample.
		historyCount = Mathf.Min(historyCount + 1, HistorySeconds);
		framesInBucket = 0;
		bucketElapsed = 0f;
	}

	private void OnGUI()
	{
		// OnGUI runs once per IMGUI event, and drawing only on Repaint avoids repeating the work
		// for layout and input events.
		if (!isVisible || Event.current.type != EventType.Repaint)
		{
			return;
		}

		EnsureGuiResources();

		var panelHeight = PanelHeight + (showLevelDetails ? DetailsHeight : 0f);
		GUI.Box(new Rect(10f, 10f, PanelWidth, panelHeight), GUIContent.none);
		GUI.Label(new Rect(18f, 14f, 130f, 24f), $"FPS  {smoothedFps:0}", fpsStyle);
		GUI.Label(new Rect(148f, 18f, 82f, 18f), "last 20 sec", captionStyle);

		var graphRect = new Rect(18f, 38f, 214f, GraphHeight);
		DrawGraph(graphRect);

		if (showLevelDetails)
		{
			DrawLevelDetails();
		}
	}

	private void DrawLevelDetails()
	{
		// Resolve live references at draw time so level changes are reflected immediately.
		var levelManager = LevelManager.Instance;
		var level = levelManager != null ? levelManager.CurrentLevel : null;
		if (level == null)
		{
			// Detail rows start at PanelHeight and step down 20 px. The last row ends at 190,
			// inside the box grown by DetailsHeight.
			GUI.Label(new Rect(18f, PanelHeight, 214f, 18f), "Level  none", detailStyle);
			GUI.Label(new Rect(18f, 132f, 214f, 18f), "Start difficulty  N/A", detailStyle);
			GUI.Label(new Rect(18f, 152f, 214f, 18f), "Difficulty scale  N/A", detailStyle);
			GUI.Label(new Rect(18f, 172f, 214f, 18f), "Attempts  N/A", detailStyle);
			return;
		}

		// Show the difficulty policy that was actually used to start the selected level.
		var gameManager = GameManager.Instance;
		var difficultyManager = gameManager != null ? gameManager.dynamicDifficultyManager : null;
		string source;
		float start;
		float scale;
		int attempts;
		// levelManager is non-null from here on because level came from it. A base difficulty of
		// zero or below counts as unset.
		if (level.baseDifficulty > 0f)
		{
			// A level that defines its own base difficulty always wins over player progression.
			source = "fixed";
			start = level.baseDifficulty;
		}
		else if (levelManager.Progress != null && levelManager.Progress.TryGetLockedDifficulty(level.levelId, out var lockedDifficulty))
		{
			// Rewinding must restore the exact saved experience that was locked for this level.
			source = "locked";
			start = lockedDifficulty;
		}
		else
		{
			// Otherwise replay the level with the player's current adaptive difficulty.
			source = "dynamic";
			// Without a difficulty manager, the saved adaptive value is floored at the level
			// minimum. With no progress, the minimum alone is used.
			start = difficultyManager != null
				? difficultyManager.GetAppliedDifficulty(level)
				: Mathf.Max(level.minDifficulty, levelManager.Progress != null ? levelManager.Progress.DynamicDifficulty : 0f);
		}

		// When a difficulty manager exists, the displayed start comes from it, and the branch
		// above only picks the source label.
		var resolvedStart = difficultyManager != null ? difficultyManager.GetDifficultyStart(level) : start;
		// The fallback scale is start over 100, so a start of 45 shows 0.45.
		scale = gameManager != null && difficultyManager != null
			? gameManager.difficultyScale
			: resolvedStart / 100f;

		GUI.Label(new Rect(18f, PanelHeight, 214f, 18f), "Level  " + level.levelId, detailStyle);
		GUI.Label(new Rect(18f, 132f, 214f, 18f), $"Start difficulty  {resolvedStart:0.##} ({source})", detailStyle);
		GUI.Label(new Rect(18f, 152f, 214f, 18f), $"Difficulty scale  {scale:0.###}", detailStyle);
		attempts = levelManager.GetAttemptCount(level.levelId);
		GUI.Label(new Rect(18f, 172f, 214f, 18f), $"Attempts  {attempts}", detailStyle);
	}

	private void DrawGraph(Rect graphRect)
	{
		DrawRectangle(graphRect, new Color(0f, 0f, 0f, 0.45f));
		if (historyCount == 0)
		{
			GUI.Label(graphRect, "collecting...", captionStyle);
			return;
		}

		// The ceiling never drops below 60, so a slow stretch still shows short bars under the
		// target line.
		var maximumFps = 60f;
		var fpsSum = 0f;
		for (var index = 0; index < historyCount; index++)
		{
			var sample = GetHistorySample(index);
			maximumFps = Mathf.Max(maximumFps, sample);
			fpsSum += sample;
		}

		// Round graph ceiling up to tidy increments so higher peaks do not make every bar lose contrast.
		maximumFps = Mathf.Ceil(maximumFps / 30f) * 30f;
		// This draws a guide line at the 60 FPS mark. A 95 FPS peak gives a 120 ceiling, so the
		// guide sits at half height.
		var targetY = graphRect.yMax - Mathf.Clamp01(60f / maximumFps) * graphRect.height;
		DrawRectangle(new Rect(graphRect.x, targetY, graphRect.width, 1f), new Color(1f, 1f, 1f, 0.18f));

		var segmentWidth = graphRect.width / HistorySeconds;
		var barWidth = Mathf.Max(1f, segmentWidth - 1f);
		// Bars are right-aligned with the newest at the right edge. Each segment is 10.7 px wide,
		// so 5 samples start 160.5 px in.
		var firstBarOffset = (HistorySeconds - historyCount) * segmentWidth;
		for (var index = 0; index < historyCount; index++)
		{
			var fps = GetHistorySample(index);
			var relativeHeight = Mathf.Clamp01(fps / maximumFps) * graphRect.height;
			var barX = graphRect.x + firstBarOffset + index * segmentWidth;

			// Colour gives a quick read on whether the game is close to its intended 60 FPS target.
			var barColor = fps >= 55f
				? new Color(0.3f, 0.9f, 0.45f, 0.9f)
				: fps >= 30f
					? new Color(1f, 0.75f, 0.2f, 0.9f)
					: new Color(1f, 0.3f, 0.25f, 0.9f);
			DrawRectangle(new Rect(barX, graphRect.yMax - relativeHeight, barWidth, relativeHeight), barColor);
		}

		var average = fpsSum / historyCount;
		GUI.Label(new Rect(graphRect.x + 4f, graphRect.y + 2f, graphRect.width - 8f, 18f), $"avg {average:0}", captionStyle);
	}

	private float GetHistorySample(int chronologicalIndex)
	{
		// Once the ring buffer is full, the oldest sample is at the write cursor; before that it is in slot zero.
		var oldestIndex = historyCount == HistorySeconds ? historyWriteIndex : 0;
		// Chronological index 0 is the oldest sample. When the buffer is full with the write
		// cursor at 7, index 0 reads slot 7 and index 13 wraps to slot 0.
		return fpsHistory[(oldestIndex + chronologicalIndex) % HistorySeconds];
	}

	private void ResetSamples()
	{
		historyCount = 0;
		historyWriteIndex = 0;
		framesInBucket = 0;
		bucketElapsed = 0f;
		smoothedFps = 0f;
	}

	private void EnsureGuiResources()
	{
		if (pixelTexture == null)
		{
			// HideAndDontSave keeps the pixel out of the hierarchy and out of unused-asset
			// unloading, so OnDestroy must free it.
			pixelTexture = new Texture2D(1, 1) { name = "FPS Overlay Pixel", hideFlags = HideFlags.HideAndDontSave };
			pixelTexture.SetPixel(0, 0, Color.white);
			pixelTexture.Apply();
		}

		// Create guarded GUI styles because they must be initialized from a valid OnGUI call, not from Awake.
		if (fpsStyle == null)
		{
			fpsStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
		}
		fpsStyle.normal.textColor = Color.white;

		if (captionStyle == null)
		{
			captionStyle = new GUIStyle(GUI.skin.label) { fontSize = 10, alignment = TextAnchor.UpperRight };
		}
		captionStyle.normal.textColor = new Color(1f, 1f, 1f, 0.8f);

		if (detailStyle == null)
		{
			detailStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleLeft };
		}
		detailStyle.normal.textColor = Color.white;
	}

	private void DrawRectangle(Rect rect, Color color)
	{
		// Preserve the caller's GUI colour because IMGUI styling is shared across the whole game UI.
		var previousColor = GUI.color;
		GUI.color = color;
		GUI.DrawTexture(rect, pixelTexture);
		GUI.color = previousColor;
	}

	private void OnDestroy()
	{
		// Textures created by the game are unmanaged resources and are not collected automatically.
		if (pixelTexture != null)
		{
			Destroy(pixelTexture);
		}
	}
}
