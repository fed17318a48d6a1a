/*
 * Snaps a unit's movement to a chess piece's directions. GetDesiredDirection takes the incoming
 * direction, picks the legal direction with the largest dot product, and scales it by the
 * requested strength capped at 1. It overrides the current direction in every case. Awake,
 * OnEnable and Reset each set the sibling Unit's moveSet to Jumping.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Unit))]
public sealed class ChessMovement : UnitBehaviour
{
    /// <summary>
    /// Selects the table in GetLegalDirections; any value other than Bishop, Knight, Queen or King
    /// falls back to the four cardinal directions.
    /// </summary>
    public ChessPiece chessPiece;

    static readonly Vector2[] CardinalDirections =
    {
        Vector2.up,
        Vector2.right,
        Vector2.down,
        Vector2.left
    };

    static readonly Vector2[] DiagonalDirections =
    {
        new Vector2(1f, 1f).normalized,
        new Vector2(1f, -1f).normalized,
        new Vector2(-1f, -1f).normalized,
        new Vector2(-1f, 1f).normalized
    };

    static readonly Vector2[] QueenAndKingDirections =
    {
        Vector2.up,
        new Vector2(1f, 1f).normalized,
        Vector2.right,
        new Vector2(1f, -1f).normalized,
        Vector2.down,
        new Vector2(-1f, -1f).normalized,
        Vector2.left,
        new Vector2(-1f, 1f).normalized
    };

    /// <summary>
    /// Knight L-shapes are normalized so dot products compare angles only, not the longer 2-to-1
    /// lengths.
    /// </summary>
    static readonly Vector2[] KnightDirections =
    {
        new Vector2(1f, 2f).normalized,
        new Vector2(2f, 1f).normalized,
        new Vector2(2f, -1f).normalized,
        new Vector2(1f, -2f).normalized,
        new Vector2(-1f, -2f).normalized,
        new Vector2(-2f, -1f).normalized,
        new Vector2(-2f, 1f).normalized,
        new Vector2(-1f, 2f).normalized
    };

    public override bool OverridesCurrentBehaviourDirection => true;

    void Awake()
    {
        ApplyJumpingMoveSet();
    }

    void OnEnable()
    {
        ApplyJumpingMoveSet();
    }

    void Reset()
    {
        priority = 100;
        ApplyJumpingMoveSet();
    }

    public override Vector3 GetDesiredDirection(Unit owner, Vector3 currentBehaviourDirection)
    {
        Vector2 desiredMoveInput = currentBehaviourDirection;
        // Capping at 1 keeps long inputs from speeding up; (0.3, 0.4) gives strength 0.5 and keeps
        // that scale on the snapped direction.
        float requestedStrength = Mathf.Clamp01(desiredMoveInput.magnitude);
        if (requestedStrength <= 0.0001f)
        {
            return Vector3.zero;
        }

        // Dividing by the magnitude is only reached once the strength check above rules out a
        // near-zero vector.
        Vector2 normalizedDesired = desiredMoveInput / desiredMoveInput.magnitude;
        Vector2 closestLegal = GetClosestDirection(normalizedDesired, GetLegalDirections());
        return new Vector3(closestLegal.x, closestLegal.y, 0f) * requestedStrength;
    }

    Vector2[] GetLegalDirections()
    {
        switch (chessPiece)
        {
            case ChessPiece.Bishop:
                return DiagonalDirections;
            case ChessPiece.Knight:
                return KnightDirections;
            case ChessPiece.Queen:
            case ChessPiece.King:
                return QueenAndKingDirections;
            default:
                return CardinalDirections;
        }
    }

    static Vector2 GetClosestDirection(Vector2 desired, Vector2[] legalDirections)
    {
        // Every table passed in is non-empty, so index 0 is a valid starting candidate.
        Vector2 closest = legalDirections[0];
        float bestDot = Vector2.Dot(desired, closest);

        for (int i = 1; i < legalDirections.Length; i++)
        {
            float dot = Vector2.Dot(desired, legalDirections[i]);
            // Ties keep the earlier entry: input (1, 0) against the knight table scores (2, 1) and
            // (2, -1) both about 0.894, so (2, 1) normalized wins.
            if (dot <= bestDot)
            {
                continue;
            }

            bestDot = dot;
            closest = legalDirections[i];
        }

        return closest;
    }

    void ApplyJumpingMoveSet()
    {
        // Null-checked even with RequireComponent, leaving the move set untouched when no Unit is
        // found.
        Unit unit = GetComponent<Unit>();
        if (unit != null)
        {
            unit.moveSet = UnitMoveSet.Jumping;
        }
    }
}
