// Builds the scene Game, where the runs are played.
using UnityEngine;

namespace Player
{
    public static class GameScene
    {
        public static void Build()
        {
            var camera = new GameObject("Main Camera");
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
        }
    }
}
