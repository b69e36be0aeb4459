// Stand-in for TextMeshPro: the text component, only its text.
namespace TMPro;

public class TMP_Text : UnityEngine.Component
{
    public string text = "";
}
