/*
 * Widget menu that adds nothing, inheriting all behavior from MenuWidgetBase.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class MenuWidgetWidgetCalmMeDown : MenuWidgetBase
{
}
