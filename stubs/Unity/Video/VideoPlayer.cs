// Stand-in for UnityEngine.Video (Unity engine): VideoPlayer keeps what the code sets; there is no video decoder here,
// so Prepare (and Play, which prepares) reports an error to the errorReceived listeners and nothing ever plays.
namespace UnityEngine.Video
{
	public enum VideoSource { VideoClip = 0, Url = 1 }
	public enum VideoRenderMode { CameraFarPlane = 0, CameraNearPlane = 1, RenderTexture = 2, MaterialOverride = 3, APIOnly = 4 }
	public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2, APIOnly = 3 }

	public sealed class VideoPlayer : Behaviour
	{
		public delegate void EventHandler(VideoPlayer source);
		public delegate void ErrorEventHandler(VideoPlayer source, string message);
		public event EventHandler prepareCompleted;
		public event EventHandler loopPointReached;
		public event ErrorEventHandler errorReceived;

		public VideoSource source { get; set; }
		public string url { get; set; }
		public VideoRenderMode renderMode { get; set; }
		public RenderTexture targetTexture { get; set; }
		public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
		public ushort controlledAudioTrackCount { get; set; }
		public bool playOnAwake { get; set; } = true;
		public bool waitForFirstFrame { get; set; } = true;
		public bool skipOnDrop { get; set; } = true;
		public bool isLooping { get; set; }
		public bool isPrepared => false;
		public bool isPlaying => false;
		public double length => 0;
		public uint width => 0;
		public uint height => 0;
		public double time { get; set; }
		public void EnableAudioTrack(ushort trackIndex, bool enabled) { }
		public void SetTargetAudioSource(ushort trackIndex, AudioSource source) { }
		public void Prepare() => errorReceived?.Invoke(this, "VideoPlayer cannot play " + url + ": no video decoder");
		public void Play() => Prepare();
		public void Pause() { }
		public void Stop() { }
	}
}
