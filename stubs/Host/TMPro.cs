// Stand-in for TextMeshPro: a label that lays its text out into textInfo in fixed-width glyphs
// (10 units a character, spaces not visible) and raises OnPreRenderText when the mesh is rebuilt.
using System;
using UnityEngine;

namespace TMPro
{
    public struct TMP_CharacterInfo { public bool isVisible; public Vector3 topRight; public float xAdvance, ascender, descender; }
    public class TMP_TextInfo { public int characterCount; public TMP_CharacterInfo[] characterInfo = Array.Empty<TMP_CharacterInfo>(); }

    public class TMP_Text : Behaviour
    {
        string _text = "";
        public Color color = new(1, 1, 1, 1);
        public bool havePropertiesChanged;
        public TMP_TextInfo textInfo { get; } = new();
        public event Action<TMP_TextInfo>? OnPreRenderText;
        public RectTransform rectTransform => (RectTransform)transform;
        public string text { get => _text; set { if (_text != value) havePropertiesChanged = true; _text = value ?? ""; } }
        public void ForceMeshUpdate()
        {
            textInfo.characterCount = _text.Length;
            textInfo.characterInfo = new TMP_CharacterInfo[_text.Length];
            for (var i = 0; i < _text.Length; i++)
                textInfo.characterInfo[i] = new() { isVisible = !char.IsWhiteSpace(_text[i]), topRight = new(i * 10 + 8, 10, 0), xAdvance = i * 10 + 10, ascender = 10, descender = -3 };
            havePropertiesChanged = false;
            OnPreRenderText?.Invoke(textInfo);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
