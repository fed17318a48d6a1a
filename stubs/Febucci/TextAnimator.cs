// Stand-in for Febucci Text Animator 3.x: the text goes to the TMP text of the same object whole at once (no letter
// animations); the typewriter reveals it over the next frames, firing its events as if typed.
using System.Text;
using Febucci.TextAnimatorCore.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Febucci.TextAnimatorCore.Text
{
    /// <summary>What the typewriter reports about the character that became visible.</summary>
    public struct CharacterData
    {
        public CharacterInfo info;
    }

    public struct CharacterInfo
    {
        public char character;
    }
}

namespace Febucci.TextAnimatorForUnity.TextMeshPro
{
    public class TextAnimator_TMP : MonoBehaviour
    {
        [SerializeField] private bool behaviorsActive = true;

        public void SetText(string text)
        {
            TMP_Text tmp = GetComponent<TMP_Text>();
            if (tmp != null) tmp.text = text;
        }

        public void SetBehaviorsActive(bool active) => behaviorsActive = active;
    }
}

namespace Febucci.TextAnimatorForUnity
{
    public class TypewriterComponent : MonoBehaviour
    {
        [SerializeField] private float waitForNormalChars = 0.03f;

        public UnityEvent onTypewriterStart = new UnityEvent();
        public UnityEvent onTextShowed = new UnityEvent();
        public UnityEvent<CharacterData> onCharacterVisible = new UnityEvent<CharacterData>();

        private string visibleCharacters = string.Empty;
        private int shownCount;
        private float elapsed;
        private bool isShowingText;

        public bool IsShowingText => isShowingText;

        /// <summary>Puts the whole text on the TMP text and starts revealing it (rich text tags are not characters).</summary>
        public void ShowText(string text)
        {
            text ??= string.Empty;
            TMP_Text tmp = GetComponent<TMP_Text>();
            if (tmp != null) tmp.text = text;
            visibleCharacters = StripTags(text);
            shownCount = 0;
            elapsed = 0f;
            isShowingText = true;
            onTypewriterStart.Invoke();
            if (visibleCharacters.Length == 0) Finish();
        }

        /// <summary>Shows the rest at once; the skipped characters don't announce themselves.</summary>
        public void SkipTypewriter()
        {
            if (!isShowingText) return;
            shownCount = visibleCharacters.Length;
            Finish();
        }

        private void Update()
        {
            if (!isShowingText) return;
            elapsed += Time.unscaledDeltaTime;
            while (isShowingText && elapsed >= waitForNormalChars)
            {
                elapsed -= waitForNormalChars;
                char c = visibleCharacters[shownCount++];
                onCharacterVisible.Invoke(new CharacterData { info = new CharacterInfo { character = c } });
                if (shownCount >= visibleCharacters.Length) Finish();
            }
        }

        private void Finish()
        {
            isShowingText = false;
            onTextShowed.Invoke();
        }

        private static string StripTags(string text)
        {
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                int close = text[i] == '<' ? text.IndexOf('>', i) : -1;
                if (close > i)
                {
                    i = close;
                    continue;
                }
                result.Append(text[i]);
            }
            return result.ToString();
        }
    }
}
