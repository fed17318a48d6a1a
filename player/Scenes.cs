// The scenes the player can load, each built by its builder from the game's own classes.
using UnityEngine.StandIn;

namespace Player
{
    public static class Scenes
    {
        public static void Register()
        {
            Runtime.RegisterScene("MenuScene", MenuScene.Build);
            Runtime.RegisterScene("Game", GameScene.Build);
        }
    }
}
