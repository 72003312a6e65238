using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RadialFill : MonoBehaviour
{
    public Image fillImage;
    public float Speed = 2.0f; //? Speed At Which Image Is Filled
    public bool restart = true; //? Does The Radial Fill Should Restart When Completed?
    public TextMeshProUGUI percentage; //? Optional Text Mesh Pro Text

    /// <summary>
    /// Image clamps fillAmount to 0..1, so the equality check is reached exactly. At Speed 2, one
    /// full fill takes half a second.
    /// </summary>
    private void LateUpdate()
    {

        if(fillImage.fillAmount == 1 && restart)  //? Make Sure The Filling Is Complete
        {
            fillImage.fillAmount = 0;   //? Reset It To Zero
        }
        fillImage.fillAmount += Speed * Time.deltaTime;  //? Set Custom Speed For Filling
        if (percentage != null)
            percentage.text = (fillImage.fillAmount * 100).ToString("0") + "%"; //? Optional Text Mesh Pro Update Text To UI
    }
}
