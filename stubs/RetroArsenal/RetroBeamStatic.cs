// Stand-in for Retro Arsenal's RetroBeamStatic: the beam prefab's settings, read by the game's own beam segments; draws nothing.
using UnityEngine;

namespace RetroArsenal
{
    public class RetroBeamStatic : MonoBehaviour
    {
        public GameObject beamLineRendererPrefab;
        public GameObject beamStartPrefab;
        public GameObject beamEndPrefab;
        public float textureScrollSpeed;
        public float textureLengthScale = 1f;
        public float widthMultiplier = 1f;
        public float pulseSpeed;
    }
}
