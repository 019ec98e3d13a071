/// <summary>
/// Emotion names as a profile stores them, in a ';'-separated list; None stands for no emotion.
/// </summary>
public enum EmotionType
{
    None
}
