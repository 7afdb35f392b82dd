// Stand-in for the game's inventory window on a client: only its info panel, whose background sprite panels
// borrow (a blank placeholder sprite).
using UnityEngine;
using UnityEngine.UI;

public partial class InventoryGui : MonoBehaviour
{
    private static InventoryGui s_instance;
    public Transform m_infoPanel;

    /// <summary>The client's inventory window (made with the client's first use of it; a dedicated server has none).</summary>
    public static InventoryGui instance
    {
        get
        {
            if (s_instance == null && ZNet.instance != null && !ZNet.instance.IsDedicated())
            {
                s_instance = new GameObject("InventoryGui").AddComponent<InventoryGui>();
                var panel = new GameObject("InfoPanel", typeof(RectTransform));
                panel.transform.SetParent(s_instance.transform, false);
                panel.AddComponent<Image>().sprite = new Sprite { name = "placeholder", rect = new Rect(0f, 0f, 64f, 64f) };
                s_instance.m_infoPanel = panel.transform;
            }
            return s_instance;
        }
    }
}
