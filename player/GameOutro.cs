// Builds what the Game scene holds for the campaign's end, as the scene file wires it: the outro (OutroManager with its
// camera, the queen, the crown she has lost, the ring of cursed crowns and the post-processing volume it tunes), the outro's
// choice of Main Menu or Endless, and the popup a playtest shows once its levels are done.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using static Player.Build;

namespace Player
{
    public static class GameOutro
    {
        public static void Build(GameManager gameManager)
        {
            var outro = Add<OutroManager>("Outro");
            outro.postProcessingVolume = outro.gameObject.AddComponent<Volume>();
            outro.postProcessingVolume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
            outro.postProcessingVolume.profile.components.Add(ScriptableObject.CreateInstance<Vignette>());
            outro.outroCamera = Go("Outro Camera", new Vector3(0f, 0f, -10f), outro.transform).AddComponent<Camera>();

            // The queen walks up to her crown a step a click.
            var queen = Go("Queen", new Vector3(-4f, 0f, 0f), outro.transform).AddComponent<OutroElement>();
            queen.gameObject.AddComponent<SpriteRenderer>().sprite = GameAssets.BlankSprite;
            Set(queen, "clickPositions", new List<Vector3> { new Vector3(-3.5f, 0f, 0f), new Vector3(-3f, 0f, 0f), new Vector3(-2f, 0f, 0f) });
            outro.queen = queen;
            outro.queenSpriteAnimator = queen.gameObject.AddComponent<Animator>();
            outro.outroElements = new List<OutroElement> { queen };
            outro.textElements = new List<TMPro.TextMeshProUGUI>();

            GameObject crown = Go("Crown", new Vector3(0f, 1f, 0f), outro.transform);
            crown.AddComponent<CircleCollider2D>().radius = 0.4f;
            outro.crownPickup = crown.AddComponent<CrownPickup>();
            outro.crownPickup.introCrown = true;
            outro.crownPickup.crownSpriteRenderer = Go("Sprite", crown.transform).AddComponent<SpriteRenderer>();
            outro.crownPickup.crownSpriteRenderer.sprite = GameAssets.BlankSprite;
            outro.crownPickup.clickParticles = crown.AddComponent<ParticleSystem>();

            var ring = Add<OutroRing>("Ring", outro.transform);
            Set(ring, "prefab", GameAssets.RingCrownPrefab);
            Set(outro, "outroRing", ring);

            Canvas canvas = Canvas("Outro UI", 25);
            var choice = canvas.gameObject.AddComponent<OutroUI>();
            Set(choice, "canvasGroup", canvas.gameObject.AddComponent<CanvasGroup>());
            Set(choice, "mainMenuButton", Button("Main Menu", canvas.transform, "Main menu"));
            Set(choice, "endlessButton", Button("Endless", canvas.transform, "Endless"));
            Set(outro, "outroUI", choice);

            gameManager.playtestCompletedPopup = PlaytestPopup();
        }

        private static PlaytestCompletedPopup PlaytestPopup()
        {
            var popup = Add<PlaytestCompletedPopup>("PlaytestCompletedPopup");
            Canvas canvas = Canvas("Playtest Completed", 40, popup.transform);
            popup.popupCanvas = canvas.gameObject;
            popup.canvasGroup = canvas.gameObject.AddComponent<CanvasGroup>();
            popup.panelTransform = Rect("Panel", canvas.transform);
            Text("Title", popup.panelTransform, "Thanks for playing!");
            Text("Message", popup.panelTransform, "You have finished the playtest. Wishlist the game to follow it.");
            popup.wishlistButton = Button("Wishlist", popup.panelTransform, "Wishlist");
            popup.closeButton = Button("Close", popup.panelTransform, "Close");
            return popup;
        }
    }
}
