// Stand-in for TextMeshPro, Unity's text component: it keeps the text it is given.
using System;
using UnityEngine;

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
        public String text { get; private set; }
        public Single fontSize { get; set; }
        public RectTransform rectTransform => (RectTransform)transform;

        public void SetText(String sourceText)
        {
            text = sourceText;
        }

        internal override void Attached()
        {
            // UI components sit on a RectTransform. It is given here, before the new object is
            // parented anywhere.
            gameObject.transform = new RectTransform { gameObject = gameObject };
        }
    }
}
