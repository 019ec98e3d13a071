// Stand-in for UnityEngine.Audio (Unity engine): the audio resource base class and the mixer group, plain assets.
namespace UnityEngine.Audio
{
	public abstract class AudioResource : Object { }

	public class AudioMixerGroup : Object { }
}
