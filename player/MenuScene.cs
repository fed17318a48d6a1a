// Builds MenuScene, the program's first screen.
using UnityEngine;

namespace Player
{
    public static class MenuScene
    {
        public static void Build()
        {
            var camera = new GameObject("Main Camera");
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
        }
    }
}
