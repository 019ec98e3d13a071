using System.Collections.Generic;
using System.Linq;
using App.Popups;
using App.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace App.Tests
{
	/// <summary>The engine state is static: every test that runs the player loop is in this collection.</summary>
	[CollectionDefinition("Engine", DisableParallelization = true)]
	public class EngineCollection { }

	/// <summary>First-commit components loaded as scene objects (blank scene data) and run on the player loop.</summary>
	[Collection("Engine")]
	public class PlayerLoopTests
	{
		public PlayerLoopTests() { EngineHost.Reset(); }

		/// <summary>Start hides the image; the build coroutine spreads over frames, then shows it; Update moves the playhead.</summary>
		[Fact]
		public void WaveformRenderer_BuildsOverFramesAndFollowsPlayback()
		{
			GameObject root = EngineHost.LoadSceneObject("Waveform", typeof(WaveformRenderer));
			var waveform = root.GetComponent<WaveformRenderer>();
			waveform.textureWidth = 64;
			waveform.textureHeight = 16;
			AudioClip clip = AudioClip.Create("tone", 8000, 1, 8000, false);
			clip.SetData(Enumerable.Repeat(0.5f, 8000).ToArray(), 0);
			waveform.audioSource.clip = clip;
			EngineHost.Activate(root);
			EngineHost.Step();
			Assert.False(waveform.waveformImage.enabled);

			waveform.BuildWaveform();
			int frames = 0;
			Assert.True(EngineHost.RunUntil(() => { frames++; return waveform.waveformImage.enabled; }, 5));
			Assert.Equal(5, frames);
			var texture = (Texture2D)waveform.waveformImage.texture;
			Assert.Equal(64, texture.width);
			Assert.Equal(waveform.waveformColor, texture.GetPixel(10, 11));
			Assert.Equal(waveform.background, texture.GetPixel(10, 13));

			waveform.audioSource.time = 0.25f;
			EngineHost.Step();
			Assert.Equal(0.25f * waveform.waveformImage.rectTransform.rect.width, waveform.playhead.anchoredPosition.x, 3);
		}

		class SliderListener : FieldLabeledSlider.IValueChanged
		{
			public readonly List<float> values = new List<float>();
			public void OnValueChanged(FieldLabeledSlider field, float value) => values.Add(value);
		}

		/// <summary>Awake listens to the scene's slider; a drag is reported once, by Invoke, after the delay.</summary>
		[Fact]
		public void FieldLabeledSlider_ReportsTheSettledValueAfterItsDelay()
		{
			GameObject root = EngineHost.LoadSceneObject("Slider", typeof(FieldLabeledSlider));
			EngineHost.Activate(root);
			var field = root.GetComponent<FieldLabeledSlider>();
			var listener = new SliderListener();
			field.ValueChanged.AddListener(listener);
			field.InitSlider(0, 1, 0.25f);

			Slider slider = root.GetComponentInChildren<Slider>();
			slider.value = 1;
			slider.value = 3;
			float changedAt = Time.time;
			Assert.True(EngineHost.RunUntil(() => listener.values.Count > 0, 5));
			Assert.True(Time.time - changedAt >= 0.1f);
			EngineHost.RunFrames(3);
			Assert.Equal(new[] { 0.75f }, listener.values);
			Assert.Equal(0.75f.ToString("F2"), root.transform.Find("ValueTextObject").GetComponent<TextMeshProUGUI>().text);
		}

		/// <summary>Each choice is a copy of the toggle prefab under the toggle parent, with its own toggle and label.</summary>
		[Fact]
		public void PopupChoice_InstantiatesOneToggleRowPerChoice()
		{
			GameObject root = EngineHost.LoadSceneObject("PopupChoice", typeof(PopupChoice));
			EngineHost.Activate(root);
			var popup = root.GetComponent<PopupChoice>();
			popup.Init("Mood :", "", new List<string> { "Calm", "Tired", "Happy" }, 1, null, false);

			Transform parent = root.transform.Find("_toggleParentTr");
			SkinnedToggleRadio[] rows = parent.GetComponentsInChildren<SkinnedToggleRadio>();
			Assert.Equal(new[] { "Calm", "Tired", "Happy" }, rows.Select(r => r.label.text));
			Assert.All(rows, r => Assert.True(r.label.transform.IsChildOf(r.transform) && r.toggle.transform.IsChildOf(r.transform)));
			Assert.Equal(new[] { false, true, false }, rows.Select(r => r.toggle.isOn));
			Assert.Equal("Mood", root.transform.Find("_titleLabel").GetComponent<TextMeshProUGUI>().text);
			Assert.False(root.transform.Find("_bodyLabel").gameObject.activeSelf);
			Assert.True(root.transform.Find("_validButton").gameObject.activeSelf);
		}
	}
}
