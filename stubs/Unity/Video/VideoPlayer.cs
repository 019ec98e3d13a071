// Stand-in for UnityEngine.Video (Unity engine): VideoPlayer keeps what the code sets. There is no video decoder here,
// so a video is a device output that is not rebuilt: Prepare completes on the next frame (prepareCompleted), with
// blank frames of unknown size and length (0), and playing runs the clock (time) until Pause or Stop.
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

		bool m_Preparing, m_Prepared, m_Playing, m_PlayWhenPrepared;
		double m_Position, m_StartedAt;
		static double Now => Time.realtimeSinceStartupAsDouble;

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
		public bool isPrepared => m_Prepared;
		public bool isPlaying => m_Playing;
		public double length => 0;
		public uint width => 0;
		public uint height => 0;
		public double time
		{
			get => m_Playing ? m_Position + (Now - m_StartedAt) : m_Position;
			set { m_Position = value < 0 ? 0 : value; m_StartedAt = Now; }
		}
		public void EnableAudioTrack(ushort trackIndex, bool enabled) { }
		public void SetTargetAudioSource(ushort trackIndex, AudioSource source) { }
		public void Prepare()
		{
			if (m_Prepared || m_Preparing) return;
			m_Preparing = true;
			EngineLoop.Post(() =>
			{
				if (this == null || !m_Preparing) return;
				m_Preparing = false;
				m_Prepared = true;
				prepareCompleted?.Invoke(this);
				if (m_PlayWhenPrepared) Play();
			});
		}
		public void Play()
		{
			if (!m_Prepared) { m_PlayWhenPrepared = true; Prepare(); return; }
			m_PlayWhenPrepared = false;
			if (!m_Playing) { m_Playing = true; m_StartedAt = Now; }
		}
		public void Pause()
		{
			if (!m_Playing) return;
			m_Position = time;
			m_Playing = false;
		}
		public void Stop() { m_Preparing = m_Prepared = m_Playing = m_PlayWhenPrepared = false; m_Position = 0; }
	}
}
