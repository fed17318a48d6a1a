/*
 * Draws a skill-tree connection from one background line plus a main line and detail lines, all
 * sharing the stored start and end points. The background follows those points unless it is
 * mid-grow, so a running reveal is not redirected. The main and detail lines depend on three
 * flags: visible, fully revealed, and whether that reveal has been drawn. A visible but partial
 * connection reaches only part of the way, ShowFullLine extends it to the end, and a reveal asked
 * for while the component is inactive is drawn later by OnEnable.
 */
using System.Collections.Generic;
using UnityEngine;

public class SkillTreeLine : MonoBehaviour
{
    /// <summary>
    /// Fraction of the start-to-end distance the growing lines reach while the connection is
    /// visible but not fully revealed; with 0.2, start (0,0,0) and end (10,0,0), they stop at
    /// (2,0,0).
    /// </summary>
    [SerializeField]
    [Range(0f, 1f)]
    private float initialRevealPercent = 0.2f;

    [SerializeField] private Vector3 startPoint;
    [SerializeField] private Vector3 endPoint;

    [Header("Line Renderers")]
    [SerializeField] private VineLineRenderer backgroundLine;
    [SerializeField] private VineLineRenderer mainLine;
    [SerializeField] private List<VineLineRenderer> detailLines = new List<VineLineRenderer>();

    private bool connectionVisible;
    private bool connectionFullyRevealed;
    /// <summary>
    /// False while a visible reveal still has to be drawn because the component was inactive when
    /// it was requested; OnEnable checks it.
    /// </summary>
    private bool connectionRevealDrawn;

    public bool HasRevealDirection { get; private set; }

    public bool IsBackgroundRevealing => backgroundLine != null && backgroundLine.IsGrowing;

    public Vector3 StartPoint
    {
        get => startPoint;
        set
        {
            startPoint = value;
            DrawBackground();
        }
    }

    public Vector3 EndPoint
    {
        get => endPoint;
        set
        {
            endPoint = value;
            DrawBackground();
            // The partial reveal's end is interpolated from endPoint, so a visible connection is
            // redrawn to match the new end.
            if (connectionVisible)
            {
                DrawCurrentReveal();
            }
        }
    }

    /// <summary>
    /// Restarts the main and detail lines between the given points, which may differ from the
    /// stored ones; the background still uses the stored fields.
    /// </summary>
    public void DrawLine(Vector3 startPoint, Vector3 endPoint)
    {
        DrawGrowingLine(mainLine, startPoint, endPoint);

        foreach (var detailLine in detailLines)
        {
            DrawGrowingLine(detailLine, startPoint, endPoint);
        }

        DrawBackground();
    }

    public void SetConnectionPoints(Vector3 pointA, Vector3 pointB)
    {
        startPoint = pointA;
        endPoint = pointB;
        DrawBackground();
    }

    public void SetRevealDirection(Vector3 revealFrom, Vector3 revealTo)
    {
        // Compared before the fields are overwritten; the first call always counts as a change
        // because HasRevealDirection is still false.
        bool changedDirection = !HasRevealDirection || startPoint != revealFrom || endPoint != revealTo;
        startPoint = revealFrom;
        endPoint = revealTo;
        HasRevealDirection = true;
        DrawBackground();

        if (changedDirection && connectionVisible)
        {
            // Drawing needs an active component; otherwise the reveal is marked undrawn so
            // OnEnable draws it.
            if (isActiveAndEnabled)
            {
                DrawCurrentReveal();
            }
            else
            {
                connectionRevealDrawn = false;
            }
        }
    }

    public void SetConnectionReveal(bool isVisible, bool showFullLine)
    {
        // Repeating the current state does nothing, so the lines are not restarted.
        if (connectionVisible == isVisible && connectionFullyRevealed == showFullLine)
        {
            return;
        }

        // Read before the flags change: only a visible partial connection that is asked to be full
        // continues growing instead of being redrawn from the start.
        bool shouldGrowPartialToFull = connectionVisible && !connectionFullyRevealed && isVisible && showFullLine;

        connectionVisible = isVisible;
        connectionFullyRevealed = showFullLine;

        SetGrowingLinesVisible(isVisible);

        // Hiding only turns rendering off and leaves connectionRevealDrawn as it is, so showing
        // again with the same flags draws again.
        if (!isVisible)
        {
            return;
        }

        if (!isActiveAndEnabled)
        {
            connectionRevealDrawn = false;
            return;
        }

        if (shouldGrowPartialToFull)
        {
            ShowFullLine();
            return;
        }

        DrawCurrentReveal();
    }

    public void SetBackgroundVisible(bool isVisible)
    {
        // A growing background is left alone so this call cannot cut its reveal short.
        if (backgroundLine == null || backgroundLine.IsGrowing)
        {
            return;
        }

        backgroundLine.SetRenderingEnabled(isVisible);
        if (isVisible)
        {
            backgroundLine.ShowImmediate(startPoint, endPoint);
        }
    }

    public void RevealBackground(Vector3 revealFrom, Vector3 revealTo, float delay, float duration, System.Action onComplete = null)
    {
        if (backgroundLine == null)
        {
            return;
        }

        // While growing, the new points are ignored, but Grow is still called with the new delay,
        // duration and callback.
        if (!backgroundLine.IsGrowing)
        {
            backgroundLine.SetStartPoint(revealFrom);
            backgroundLine.SetEndPoint(revealTo);
        }

        backgroundLine.Grow(duration, delay, onComplete);
    }

    public void ShowFullLine()
    {
        // A hidden connection stays as it is; fully revealed can only be set through
        // SetConnectionReveal while hidden.
        if (!connectionVisible)
        {
            return;
        }

        connectionFullyRevealed = true;
        // Continues from the partial end rather than restarting, so already drawn segments stay.
        mainLine?.ContinueGrowTo(endPoint);
        foreach (var detailLine in detailLines)
        {
            detailLine.ContinueGrowTo(endPoint);
        }
    }

    private void OnEnable()
    {
        DrawBackground();
        SetGrowingLinesVisible(connectionVisible);
        // Makes up for reveals requested while inactive, see SetRevealDirection and
        // SetConnectionReveal.
        if (connectionVisible && !connectionRevealDrawn)
        {
            DrawCurrentReveal();
        }
    }

    public void ApplyColorGradient(Gradient gradient)
    {
        mainLine?.SetColorGradient(gradient);
        foreach (var detailLine in detailLines)
        {
            detailLine.SetColorGradient(gradient);
        }
    }

    public void ApplyEndpointColors(Color startColor, Color endColor, float startAlpha, float endAlpha)
    {
        mainLine?.SetEndpointColors(startColor, endColor, startAlpha, endAlpha);
        foreach (var detailLine in detailLines)
        {
            detailLine?.SetEndpointColors(startColor, endColor, startAlpha, endAlpha);
        }
    }

    public void SetAlphaMultiplier(float alphaMultiplier)
    {
        backgroundLine?.SetAlphaMultiplier(alphaMultiplier);
        mainLine?.SetAlphaMultiplier(alphaMultiplier);
        foreach (var detailLine in detailLines)
        {
            detailLine?.SetAlphaMultiplier(alphaMultiplier);
        }
    }

    private void DrawCurrentReveal()
    {
        // Fully revealed lines reach endPoint; otherwise they stop at initialRevealPercent of the
        // way.
        float revealPercent = connectionFullyRevealed ? 1f : initialRevealPercent;
        Vector3 revealEndPoint = Vector3.Lerp(startPoint, endPoint, revealPercent);
        DrawLine(startPoint, revealEndPoint);
        connectionRevealDrawn = true;
    }

    private void DrawBackground()
    {
        if (backgroundLine == null)
        {
            return;
        }

        if (!backgroundLine.IsGrowing)
        {
            backgroundLine.SetStartPoint(startPoint);
            backgroundLine.SetEndPoint(endPoint);
        }
    }

    /// <summary>
    /// Null renderers are skipped so optional line slots can be left empty in the inspector.
    /// </summary>
    private static void DrawGrowingLine(VineLineRenderer renderer, Vector3 start, Vector3 end)
    {
        if (renderer == null)
        {
            return;
        }

        renderer.SetStartPoint(start);
        renderer.SetEndPoint(end);
        renderer.Grow();
    }

    private void SetGrowingLinesVisible(bool isVisible)
    {
        mainLine?.SetRenderingEnabled(isVisible);
        foreach (var detailLine in detailLines)
        {
            detailLine.SetRenderingEnabled(isVisible);
        }
    }
}
