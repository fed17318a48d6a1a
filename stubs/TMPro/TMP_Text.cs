// Stand-in for TextMesh Pro's text components: the text, colour and rich-text flag are kept, SetText formats numbers as
// TMP does; nothing is drawn.
using System;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : Graphic
    {
        public string text { get; set; } = string.Empty;

        public bool richText { get; set; } = true;

        public float alpha
        {
            get => color.a;
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        /// <summary>Sets the text with {N} or {N:P} replaced by the argument (N 0-7; the missing ones are 0) rounded to P decimals.</summary>
        public void SetText(string sourceText, float arg0)
        {
            var builder = new StringBuilder();
            for (int i = 0; i < sourceText.Length; i++)
            {
                char c = sourceText[i];
                int close = c == '{' ? sourceText.IndexOf('}', i) : -1;
                int index = close > i + 1 ? sourceText[i + 1] - '0' : -1;
                bool hasPrecision = close == i + 4 && sourceText[i + 2] == ':' && char.IsDigit(sourceText[i + 3]);
                if (index < 0 || index > 7 || (close != i + 2 && !hasPrecision))
                {
                    builder.Append(c);
                    continue;
                }
                AppendNumber(builder, index == 0 ? arg0 : 0f, hasPrecision ? sourceText[i + 3] - '0' : 0);
                i = close;
            }
            text = builder.ToString();
        }

        /// <summary>TMP's float arithmetic: add half of the last digit, then write the integer part and the digits.</summary>
        private static void AppendNumber(StringBuilder builder, float value, int precision)
        {
            if (value < 0f)
            {
                builder.Append('-');
                value = -value;
            }
            value += 0.5f * (float)Math.Pow(10, -precision);
            int integer = (int)value;
            builder.Append(integer.ToString(CultureInfo.InvariantCulture));
            if (precision > 0) builder.Append('.');
            value -= integer;
            for (int i = 0; i < precision; i++)
            {
                value *= 10f;
                int digit = (int)value;
                builder.Append((char)('0' + digit));
                value -= digit;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
