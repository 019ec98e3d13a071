/*
 * Shows a read-only rating: the up image only for "up", the down image only for "down", and
 * neither for any other value.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ThumbsLine : MonoBehaviour
{
    [SerializeField]
    private GameObject _thumbUpImage;
    [SerializeField]
    private GameObject _thumbDownImage;

    public void Init(string thumb)
    {
        _thumbUpImage.SetActive(thumb == "up");
        _thumbDownImage.SetActive(thumb == "down");
    }
}
