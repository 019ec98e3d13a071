// Stand-in for UnityEngine.Profiling (Unity engine): memory figures taken from the .NET runtime.
using System;
using System.Diagnostics;

namespace UnityEngine.Profiling
{
	public sealed class Profiler
	{
		public static long usedHeapSizeLong => GC.GetTotalMemory(false);
		public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
		public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
		public static long GetRuntimeMemorySizeLong(Object o)
		{
			if (o is Texture t) return (long)t.width * t.height * 4;
			if (o is AudioClip c) return (long)c.samples * c.channels * 4;
			return 0;
		}
	}
}
