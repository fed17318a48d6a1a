    /// <summary>
    /// Explicit values keep each mode's integer fixed even if members are reordered.
    /// </summary>
    public enum ProjectileTargetMode
    {
        FollowTarget       = 0,
        LockInitialPosition = 1,
    }
