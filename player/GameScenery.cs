// Builds what the Game scene holds for the levels' scenes and music, as the scene file wires them: the scene swapper on
// the GameManager with a scene for each LevelScene a level uses (its object with the scene's ambience and the circle king
// of the hill tints), and the music player with the main score and the levels' scores, as silent placeholder clips.
using UnityEngine;
using UnityEngine.Tilemaps;
using static Player.Build;

namespace Player
{
    public static class GameScenery
    {
        public static void Build(GameManager gameManager)
        {
            GameObject swamp = Go("Swamp");
            swamp.AddComponent<AmbiencePlayer>().ambienceClip = Clip("Swamp Ambience");
            var circle = Add<Tilemap>("Circle", swamp.transform);
            circle.color = new Color(1f, 1f, 1f, 0.5f);
            gameManager.sceneSwapper = gameManager.gameObject.AddComponent<SceneSwapper>();
            gameManager.sceneSwapper.scenes = new[] { new global::GameScene { scene = LevelScene.Swamp, gameObject = swamp, circleTilemap = circle } };

            var music = Add<MusicPlayer>("MusicPlayer");
            Set(music, "mainScore", Clip("Main Score"));
            Set(music, "swampScore", Clip("Swamp Score"));
        }

        // Two minutes of silence.
        private static AudioClip Clip(string name) => AudioClip.Create(name, 120 * 44100, 2, 44100, false);
    }
}
