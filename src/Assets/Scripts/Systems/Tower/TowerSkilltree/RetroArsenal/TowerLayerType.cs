/// <summary>
/// Two kinds in one file, tower layers and trap kinds, both with implicit values.
/// </summary>
public enum TowerLayerType {
        Standard,
        Arrow,
        Canon,
        Orb,
        Spikes
}
    
    public enum TrapType
    {
        Spike,
        Bomb,
        Dummy,
        Tesla,
        Flame
    }
