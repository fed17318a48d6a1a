// What both scenes hold: the persistent managers (they keep themselves across scenes), the camera and the event system.
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using static Player.Build;

namespace Player
{
    public static class Common
    {
        /// <summary>
        /// Builds each manager on its own object. The five AudioManager groups all wrap one new
        /// AudioMixer, and the same mixer goes into AllSettingsManager's audioMixer field, so the
        /// settings act on the mixer those groups feed.
        /// </summary>
        public static void Persistent()
        {
            var mixer = new AudioMixer();
            var audio = Add<AudioManager>("AudioManager");
            audio.gameplayMixerGroup = new AudioMixerGroup(mixer);
            audio.uiMixerGroup = new AudioMixerGroup(mixer);
            audio.dialogMixerGroup = new AudioMixerGroup(mixer);
            audio.ambienceMixerGroup = new AudioMixerGroup(mixer);
            audio.musicMixerGroup = new AudioMixerGroup(mixer);
            Set(Add<AllSettingsManager>("AllSettingsManager"), "audioMixer", mixer);
            Add<InputManager>("InputManager");
            Add<TimeManager>("TimeManager");
            Add<CursorPositionManager>("CursorPositionManager");
            Add<CursorManager>("CursorManager");
            Add<GameplayTimer>("GameplayTimer");
        }

        /// <summary>
        /// The camera sits at z -10, behind sprites at z 0, and an orthographicSize of 7 shows 14
        /// units of height when the camera is orthographic. Camera.main finds it by the MainCamera
        /// tag, and the Camera is returned to the caller.
        /// </summary>
        public static Camera CameraAndEvents()
        {
            var cameraObject = Go("Main Camera", new Vector3(0f, 0f, -10f));
            cameraObject.tag = "MainCamera";
            var camera = cameraObject.AddComponent<Camera>();
            camera.orthographicSize = 7f;
            cameraObject.AddComponent<SettingCamera>();
            var events = Go("EventSystem");
            events.AddComponent<EventSystem>();
            events.AddComponent<InputSystemUIInputModule>();
            return camera;
        }
    }
}
