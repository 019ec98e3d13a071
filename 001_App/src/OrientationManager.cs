/*
 * Switches the screen between free rotation (portrait and both landscapes, never upside-down) and
 * locked portrait.
 */
using UnityEngine;

/// <summary>
/// Gère l'orientation de l'écran.
/// </summary>
public class OrientationManager : MonoBehaviour
{
    public void EnableLandscapeOrientation()
    {
        Screen.orientation = UnityEngine.ScreenOrientation.AutoRotation;
        Screen.autorotateToPortrait = true;
        Screen.autorotateToPortraitUpsideDown = false;
        Screen.autorotateToLandscapeLeft = true;
        Screen.autorotateToLandscapeRight = true;
    }

    public void DisableLandscapeOrientation()
    {
        Screen.autorotateToPortrait = true;
        Screen.autorotateToPortraitUpsideDown = false;
        Screen.autorotateToLandscapeLeft = false;
        Screen.autorotateToLandscapeRight = false;
        // Portrait is forced last, after landscape autorotation has been turned off.
        Screen.orientation = UnityEngine.ScreenOrientation.Portrait;
    }
}
