/*
 * Holds inspector settings for a drop shadow's color, offset and blur, plus four Shadow slots.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIDropShadow : MonoBehaviour
{
    private Image image;
    [SerializeField] Color shadowColor = new Color(0, 0, 0, 0.25f);
    [SerializeField] Vector2 shadowOffset = new Vector2(0, 0);
    [SerializeField] float shadowBlur = 2f;

    private Shadow[] shadows = new Shadow[4];

    void Awake()
    {
    }
}
