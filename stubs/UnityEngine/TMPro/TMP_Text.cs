// Stand-in for TextMesh Pro's text component (TMPro): holds its text; nothing is drawn.
// (The real TMP_Text is abstract with concrete subclasses; here it is the component itself.)
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_text = "";

        public virtual string text { get => m_text; set => m_text = value; }
    }
}
