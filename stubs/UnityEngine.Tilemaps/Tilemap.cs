// Stand-in for UnityEngine.Tilemaps.Tilemap: nothing is drawn; the tint colour is kept.
namespace UnityEngine.Tilemaps
{
    public sealed class Tilemap : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }
}
