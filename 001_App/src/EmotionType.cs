/// <summary>
/// Emotion names as a profile stores them, in a ';'-separated list. PopupEmotion lays them out in
/// rows of three (mood, form, stress); None stands for no emotion.
/// </summary>
public enum EmotionType
{
    Joy,
    Happy,
    Sad,
    Fit,
    Tired,
    Exhausted,
    Calm,
    Nervous,
    Stressed,
    None
}
