// Stand-in for the game's chat window output text: the TextMeshPro text whose font and material panels borrow.
using TMPro;
using UnityEngine;

public partial class Terminal
{
    private TextMeshProUGUI m_outputText;

    public TextMeshProUGUI m_output
    {
        get
        {
            if (m_outputText == null)
            {
                m_outputText = new GameObject("Output", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                m_outputText.transform.SetParent(new GameObject("ChatCanvas", typeof(Canvas)).transform, false);
                m_outputText.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
                m_outputText.fontSharedMaterial = new Material((Shader)null);
            }
            return m_outputText;
        }
    }
}
