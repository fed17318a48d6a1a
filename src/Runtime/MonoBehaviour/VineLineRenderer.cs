/*
 * Animates a LineRenderer that grows from startPoint to endPoint over a given duration. A vertex
 * is appended each time the tip has moved farther than segmentDistance, and each new segment
 * widens from zero to full width over scaleUpDuration through a rebuilt width curve. Grow and
 * ContinueGrowTo start or extend the animation, and ShowImmediate and SetRenderingEnabled stop it.
 * Update turns the component off once the tip is at the end and every segment has finished
 * widening, and an optional callback fires once when the tip arrives. Colours are held as base
 * keys, with an alpha multiplier written into a separate displayed gradient so fading never
 * overwrites the base alphas.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class VineLineRenderer : MonoBehaviour, IGrowingLineRenderer
{
    [SerializeField] private LineRenderer lineRenderer;
    [SerializeField] private float segmentDistance = 0.5f;
    [SerializeField] private Vector3 startPoint;
    [SerializeField] private Vector3 endPoint;
    [SerializeField] private float scaleUpDuration = 0.5f;
    [SerializeField] private Vector2 offset = Vector2.zero;
    [SerializeField] private Vector3 positionOffset = Vector3.zero;
    [SerializeField] private float delay;
    [SerializeField] private float initialGrowDelay;
    [SerializeField] private float width = 1f;
    [SerializeField] private float widthVariation = 0.2f;
    [SerializeField] private bool useGradient;

    public bool IsGrowing => grow;

    /// <summary>
    /// Distance covered along the start-to-end line, compared against maxDistance.
    /// </summary>
    private float distanceTraveled;
    private float maxDistance;
    /// <summary>
    /// Tip movement accumulated since the last vertex was added.
    /// </summary>
    private float distanceSinceLastSegment;
    private bool grow;
    /// <summary>
    /// One entry per added vertex; startIndex is the index of the vertex that was the tip when the
    /// entry was made.
    /// </summary>
    private List<LineSegment> segments = new List<LineSegment>();
    private float activeGrowDuration;
    private Action onReachEnd;
    private bool invokedReachEnd;
    private Gradient baseGradient;
    private Gradient displayedGradient;
    private GradientColorKey[] baseColorKeys;
    private GradientAlphaKey[] baseAlphaKeys;
    private GradientAlphaKey[] displayedAlphaKeys;
    /// <summary>
    /// Set by ContinueGrowTo so a grow can be extended only once; BeginGrow clears it.
    /// </summary>
    private bool fullExpand;
    private float growStartTime;
    private float alphaMultiplier = 1f;

    private void Awake()
    {
        EnsureLineRenderer();
        // Stays off until a grow or colour call turns it on.
        enabled = false;
    }

    private void Update()
    {
        if (!grow)
            return;

        // growStartTime already includes the initial and extra delays; delay waits on top of them.
        if (Time.time - growStartTime < delay)
            return;

        if (distanceTraveled < maxDistance)
        {
            float growDuration = Mathf.Max(0.0001f, activeGrowDuration);
            // Speed is maxDistance / duration, so the full length takes activeGrowDuration
            // seconds; for example 4 units over 0.5 s moves 8 units per second.
            distanceTraveled += Time.deltaTime * (maxDistance / growDuration);
            float extendProgress = maxDistance <= 0 ? 1f : Mathf.Clamp01(distanceTraveled / maxDistance);
            Vector3 pos = Vector3.Lerp(startPoint, endPoint, extendProgress) + GetDirectionalOffset();

            float segmentDelta = 0f;
            if (lineRenderer.positionCount > 1)
            {
                // The last vertex is moved to the tip every frame, so this is how far the tip
                // moved since the previous frame.
                segmentDelta = Vector3.Distance(lineRenderer.GetPosition(lineRenderer.positionCount - 1), pos);
            }

            distanceSinceLastSegment += segmentDelta;

            // With only the start vertex there is no tip yet, so the first frame always adds one.
            if (distanceSinceLastSegment > segmentDistance || lineRenderer.positionCount == 1)
            {
                // The old tip stays fixed where it is and the new vertex becomes the moving tip.
                lineRenderer.positionCount++;
                float randomWidthFactor = UnityEngine.Random.Range(1f - widthVariation, 1f + widthVariation);
                segments.Add(new LineSegment
                {
                    startIndex = lineRenderer.positionCount - 2,
                    creationTime = Time.time,
                    randomWidthFactor = randomWidthFactor
                });

                lineRenderer.SetPosition(lineRenderer.positionCount - 1, pos);
                distanceSinceLastSegment = 0f;
            }
            else
            {
                lineRenderer.SetPosition(lineRenderer.positionCount - 1, pos);
            }
        }

        bool reachedEnd = distanceTraveled >= maxDistance;
        if (reachedEnd && lineRenderer.positionCount > 0)
        {
            // Pins the tip to the exact end after arrival, including when maxDistance is zero and
            // the extend block never ran.
            lineRenderer.SetPosition(lineRenderer.positionCount - 1, endPoint + GetDirectionalOffset());
        }

        if (reachedEnd && !invokedReachEnd)
        {
            invokedReachEnd = true;
            // The delegate is cleared before it is invoked so it runs only once, and a callback
            // set by a Grow call from inside the handler isn't wiped.
            Action callback = onReachEnd;
            onReachEnd = null;
            callback?.Invoke();
        }

        UpdateSegmentWidths();
        lineRenderer.material.SetTextureOffset("_MainTex", offset);

        // Stops only once the tip has arrived and the last segment has reached full width.
        if (reachedEnd && HasFinishedGrowing())
        {
            grow = false;
            enabled = false;
        }
    }

    /// <summary>
    /// True when every segment is at least scaleUpDuration old.
    /// </summary>
    private bool HasFinishedGrowing()
    {
        foreach (LineSegment segment in segments)
        {
            float elapsed = Time.time - segment.creationTime;
            if (elapsed < scaleUpDuration)
                return false;
        }

        return true;
    }

    private void UpdateSegmentWidths()
    {
        if (segments.Count == 0 || lineRenderer.positionCount == 0)
            return;

        // One width key per vertex, spaced evenly from 0 to 1 along the line.
        Keyframe[] keyframes = new Keyframe[lineRenderer.positionCount];
        for (int i = 0; i < lineRenderer.positionCount; i++)
        {
            LineSegment segment = segments[0];
            // Picks the newest segment whose startIndex is at or below i. With startIndex 0, 1 and
            // 2, vertex 3 and vertex 2 both take segment 2's width.
            for (int j = segments.Count - 1; j >= 0; j--)
            {
                if (i >= segments[j].startIndex)
                {
                    segment = segments[j];
                    break;
                }
            }

            float elapsed = Time.time - segment.creationTime;
            // Ramps from 0 to 1 over scaleUpDuration; a segment 0.25 s old with 0.5 s gives half
            // width.
            float scale = Mathf.Min(1f, elapsed / scaleUpDuration);
            float width = scale * this.width * segment.randomWidthFactor;

            Keyframe keyframe = new Keyframe((float)i / (lineRenderer.positionCount - 1), width);
            keyframe.inTangent = 0;
            keyframe.outTangent = 0;
            keyframes[i] = keyframe;
        }

        AnimationCurve widthCurve = new AnimationCurve(keyframes);
        lineRenderer.widthCurve = widthCurve;
    }

    private class LineSegment
    {
        public int startIndex;
        public float creationTime;
        public float randomWidthFactor;
    }

    /// <summary>
    /// Interprets positionOffset in a frame aligned with the line: x along it, y perpendicular to
    /// it in the XY plane, and z unchanged. For a line from (0,0) to (0,2), an offset of (1,1,0)
    /// becomes (-1,1,0).
    /// </summary>
    private Vector3 GetDirectionalOffset()
    {
        Vector3 forward = (endPoint - startPoint).normalized;
        // A zero-length line has no direction, so the offset is used as given.
        if (forward == Vector3.zero)
            return positionOffset;

        Vector3 right = new Vector3(-forward.y, forward.x, 0f);
        return forward * positionOffset.x + right * positionOffset.y + new Vector3(0f, 0f, positionOffset.z);
    }

    public void SetStartPoint(Vector3 start)
    {
        startPoint = start;
    }

    public void SetEndPoint(Vector3 end)
    {
        endPoint = end;
    }

    public void Grow()
    {
        // Uses scaleUpDuration as the grow time and applies initialGrowDelay.
        BeginGrow(scaleUpDuration, 0f, null, true);
    }

    public void Grow(float duration, float extraDelay, Action onComplete)
    {
        // A grow already under way is not restarted; the callback fires now if the tip has
        // arrived, or else is queued for arrival.
        if (grow)
        {
            if (invokedReachEnd)
                onComplete?.Invoke();
            else
                onReachEnd += onComplete;
            return;
        }

        BeginGrow(duration, extraDelay, onComplete, false);
    }

    private void BeginGrow(float duration, float extraDelay, Action onComplete, bool useInitialGrowDelay)
    {
        enabled = true;
        if (lineRenderer == null)
            lineRenderer = GetComponent<LineRenderer>();
        lineRenderer.enabled = true;

        distanceTraveled = 0f;
        distanceSinceLastSegment = 0f;
        segments.Clear();
        fullExpand = false;
        // Clamped so the speed division in Update never divides by zero.
        activeGrowDuration = Mathf.Max(0.0001f, duration);
        onReachEnd = onComplete;
        invokedReachEnd = false;

        maxDistance = Vector3.Distance(startPoint, endPoint);
        // Restarts from a single vertex at the offset start.
        lineRenderer.positionCount = 1;
        lineRenderer.SetPosition(0, startPoint + GetDirectionalOffset());
        float growDelay = useInitialGrowDelay ? initialGrowDelay : 0f;
        growStartTime = Time.time + growDelay + Mathf.Max(0f, extraDelay);
        grow = true;
    }

    public void ShowImmediate(Vector3 start, Vector3 end)
    {
        if (lineRenderer == null)
            lineRenderer = GetComponent<LineRenderer>();

        // Draws a finished two-vertex line and drops any pending callback without calling it.
        grow = false;
        onReachEnd = null;
        invokedReachEnd = false;
        startPoint = start;
        endPoint = end;
        lineRenderer.enabled = true;
        lineRenderer.positionCount = 2;
        lineRenderer.SetPosition(0, startPoint + GetDirectionalOffset());
        lineRenderer.SetPosition(1, endPoint + GetDirectionalOffset());
        enabled = false;
    }

    public void SetRenderingEnabled(bool isEnabled)
    {
        if (lineRenderer == null)
            lineRenderer = GetComponent<LineRenderer>();

        lineRenderer.enabled = isEnabled;
        if (!isEnabled)
        {
            grow = false;
            onReachEnd = null;
            // A pending reach-end callback is dropped without being called.
            enabled = false;
        }
    }

    public void ContinueGrowTo(Vector3 newEndPoint)
    {
        if (fullExpand)
            return;

        if (lineRenderer == null)
            lineRenderer = GetComponent<LineRenderer>();

        // Nothing is drawn yet, so this starts a fresh grow instead.
        if (lineRenderer.positionCount == 0)
        {
            Grow();
            return;
        }

        // Removes the offset so the new start sits in the same unoffset space as startPoint;
        // otherwise the offset would be applied twice.
        Vector3 currentTip = lineRenderer.GetPosition(lineRenderer.positionCount - 1) - GetDirectionalOffset();
        startPoint = currentTip;
        endPoint = newEndPoint;

        // Vertices, segments and invokedReachEnd are kept, so the extension appends to the
        // existing line without firing the callback again.
        maxDistance = Vector3.Distance(startPoint, endPoint);
        distanceTraveled = 0f;
        distanceSinceLastSegment = 0f;
        growStartTime = Time.time;
        grow = true;
        enabled = true;
        fullExpand = true;
    }

    public void SetColorGradient(Gradient gradient)
    {
        if (!useGradient)
            return;

        EnsureLineRenderer();
        if (lineRenderer != null)
        {
            GradientColorKey[] colorKeys = gradient.colorKeys;
            for (int i = 0; i < colorKeys.Length; i++)
            {
                Color c = colorKeys[i].color;
                // Halving green before the HSV step shifts the hue that is kept.
                colorKeys[i].color = new Color(c.r, c.g / 2f, c.b, c.a);
                // Convert to HSV, keep the hue with fixed saturation & value, convert back
                c = colorKeys[i].color;
                Color.RGBToHSV(c, out float h, out float s, out float v);
                colorKeys[i].color = Color.HSVToRGB(h, 0.45f, 0.9f);
            }
            baseColorKeys = colorKeys;
            baseAlphaKeys = gradient.alphaKeys;
            EnsureGradientBuffers();
            // Reapplies the current alpha multiplier to the new keys.
            ApplyAlphaMultiplier();
        }
    }

    public void SetEndpointColors(Color startColor, Color endColor, float startAlpha, float endAlpha)
    {
        if (!useGradient)
            return;

        EnsureLineRenderer();
        EnsureGradientBuffers();

        startColor = NormalizeGradientColor(startColor);
        endColor = NormalizeGradientColor(endColor);

        // Writes two keys at 0.2 and 0.8, so the colour holds steady before 0.2 and after 0.8.
        baseColorKeys[0] = new GradientColorKey(startColor, 0.2f);
        baseColorKeys[1] = new GradientColorKey(endColor, 0.8f);
        baseAlphaKeys[0] = new GradientAlphaKey(startAlpha, 0.2f);
        baseAlphaKeys[1] = new GradientAlphaKey(endAlpha, 0.8f);
        ApplyAlphaMultiplier();
    }

    public void SetAlphaMultiplier(float multiplier)
    {
        EnsureLineRenderer();
        if (lineRenderer == null)
            return;

        // Clamped to 0–1; for example a base alpha of 0.8 at multiplier 0.5 shows as 0.4.
        alphaMultiplier = Mathf.Clamp01(multiplier);

        // A null baseGradient means no base keys have been captured yet, so the renderer's current
        // gradient becomes the base.
        if (baseGradient == null)
        {
            Gradient currentGradient = lineRenderer.colorGradient;
            baseColorKeys = currentGradient.colorKeys;
            baseAlphaKeys = currentGradient.alphaKeys;
            EnsureGradientBuffers();
        }

        ApplyAlphaMultiplier();
    }

    private void EnsureLineRenderer()
    {
        if (lineRenderer == null)
            lineRenderer = GetComponent<LineRenderer>();
        // Also turns the component on; Awake turns it back off at once.
        enabled = true;
    }

    private void ApplyAlphaMultiplier()
    {
        if (lineRenderer == null || baseColorKeys == null || baseAlphaKeys == null)
            return;

        EnsureGradientBuffers();

        // Reads the base keys and writes the displayed ones, so each later multiplier starts again
        // from the original alphas.
        for (int i = 0; i < baseAlphaKeys.Length; i++)
        {
            GradientAlphaKey key = baseAlphaKeys[i];
            key.alpha *= alphaMultiplier;
            displayedAlphaKeys[i] = key;
        }

        displayedGradient.SetKeys(baseColorKeys, displayedAlphaKeys);
        lineRenderer.colorGradient = displayedGradient;
    }

    private void EnsureGradientBuffers()
    {
        if (baseGradient == null)
            baseGradient = new Gradient();
        if (displayedGradient == null)
            displayedGradient = new Gradient();
        if (baseColorKeys == null)
            baseColorKeys = new GradientColorKey[2];
        if (baseAlphaKeys == null)
            baseAlphaKeys = new GradientAlphaKey[2];
        // Resizes the displayed alpha keys when the base key count changes.
        if (displayedAlphaKeys == null || displayedAlphaKeys.Length != baseAlphaKeys.Length)
            displayedAlphaKeys = new GradientAlphaKey[baseAlphaKeys.Length];
    }

    private static Color NormalizeGradientColor(Color color)
    {
        // Same hue-only normalization as SetColorGradient, but the input alpha is restored
        // afterwards.
        color = new Color(color.r, color.g / 2f, color.b, color.a);
        Color.RGBToHSV(color, out float hue, out float _, out float _);
        Color normalized = Color.HSVToRGB(hue, 0.45f, 0.9f);
        normalized.a = color.a;
        return normalized;
    }

    private static Gradient CopyGradient(Gradient source)
    {
        Gradient copy = new Gradient();
        copy.SetKeys(source.colorKeys, source.alphaKeys);
        return copy;
    }
}
