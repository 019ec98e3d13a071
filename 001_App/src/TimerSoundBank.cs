/*
 * Editor asset holding the audio clips for timer end and checkpoint sounds.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "TimerSoundBank", menuName = "AMI/Timer Sound Bank")]
public class TimerSoundBank : ScriptableObject
{
    public AudioClip[] endSounds;
    public AudioClip[] checkpointSounds;
}
