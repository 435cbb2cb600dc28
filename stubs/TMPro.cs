// Stand-in for TextMeshPro: text fields that keep their text; preferred width is 8 units per visible character.
using System.Text.RegularExpressions;
using UnityEngine;
namespace TMPro
{
    public class TMP_Text : Behaviour
    {
        public string text = "";
        public bool richText = true;
        public Vector4 margin;
        public float fontSize = 12f;
        public Color color = Color.white;
        public RectTransform rectTransform { get; } = new();
        public Vector2 GetPreferredValues(string t, float w, float h) => new(Regex.Replace(t ?? "", "<[^>]*>", "").Length * 8f, fontSize);
    }
    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
    public class TMP_InputField : Behaviour { public string text = ""; }
}
