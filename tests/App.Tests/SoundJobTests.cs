using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using App.Menus;
using App.Popups;
using App.Views;
using Server;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static App.Tests.ReflectiveJobTests;
using static Host.Program;
using ViewType = MenuHomeViewAssets.EViewType;

namespace App.Tests
{
	/// <summary>
	/// The calm jobs (J54–J58) from the start: built-in sounds, the calm-me-down screen, ambiances played, own files
	/// added and deleted, ambiances composed and deleted; each entered from the Widgets tab, results read on screen, in
	/// the files the app writes and on the server.
	/// </summary>
	public class SoundJobTests : JobTest
	{
		public override void Dispose()
		{
			Environment.SetEnvironmentVariable("APP_PICK_FILE", null);
			base.Dispose();
		}

		internal static JsonObject[] Rows(string table) { lock (Db.Lock) return Db.T(table).Rows.Select(r => (JsonObject)r.DeepClone()).ToArray(); }

		static bool Used(string eventType, ViewType widget)
			=> Rows("usage_events").Any(e => e.Str("event_type") == eventType && e.Obj("data").Str("feature") == widget.ToString());

		static MenuWidgetMyAmbiances Ambiances()
		{
			Home();
			var menu = Widget<MenuWidgetMyAmbiances>(ViewType.MyAmbiances);
			Assert.True(EngineHost.RunUntil(() => Views(menu).Length == 2, 10));
			return menu;
		}

		static AmbianceView[] Views(MenuWidgetMyAmbiances menu) => Field<Transform>(menu, "_viewsParent").GetComponentsInChildren<AmbianceView>();

		/// <summary>The asset tiles under the screen's parent, once they show the given number.</summary>
		static AmbianceAssetTile[] Tiles(Component screen, string parent, int count)
		{
			Assert.True(EngineHost.RunUntil(() => Field<Transform>(screen, parent).GetComponentsInChildren<AmbianceAssetTile>().Length == count, 10), parent);
			return Field<Transform>(screen, parent).GetComponentsInChildren<AmbianceAssetTile>();
		}

		static void Tap(AmbianceAssetTile tile) => Click(tile, "_button");

		/// <summary>Presses the player's play button once its sound is loaded (the scene's blank clip lasts one sample).</summary>
		static void Play(AudioPlayer player)
		{
			Assert.True(EngineHost.RunUntil(() => player.audioSource.clip.samples > 1, 10));
			player.playPauseButton.onClick.Invoke();
		}

		/// <summary>A file of the given bytes under a temporary folder, named so.</summary>
		static string TempFile(string name, byte[] bytes)
		{
			string dir = Path.Combine(Path.GetTempPath(), "app-tests-files");
			Directory.CreateDirectory(dir);
			File.WriteAllBytes(Path.Combine(dir, name), bytes);
			return Path.Combine(dir, name);
		}

		/// <summary>Half a second of 16-bit mono silence at 8 kHz, as a WAV file.</summary>
		static byte[] Wav()
		{
			var ms = new MemoryStream();
			var w = new BinaryWriter(ms);
			w.Write("RIFF".ToCharArray()); w.Write(36 + 8000); w.Write("WAVEfmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1);
			w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16); w.Write("data".ToCharArray()); w.Write(8000); w.Write(new byte[8000]);
			return ms.ToArray();
		}

		static byte[] Gif() => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Resources", "Ambiances", "blank_gif.bytes"));

		[Fact]
		public void Sounds_ListTheBuiltIns_AndPlayOneAtATime()
		{
			Home();
			var menu = Widget<MenuWidgetMySounds>(ViewType.MySounds);
			SoundView[] views = menu.GetComponentsInChildren<SoundView>();
			Assert.Equal(new[] { BuiltinAmbiances.CARDIAC_SND_ID, BuiltinAmbiances.PLEASE_CALM_MY_MIND_SND_ID, BuiltinAmbiances.SOOTHING_RELAXATION_SND_ID,
				BuiltinAmbiances.HARMONY_RELAXATION_TUNES_SND_ID, BuiltinAmbiances.CALM_SND_ID }, views.Select(v => Text(v, "_title")));
			EngineHost.RunFrames(2);

			AudioPlayer first = Field<AudioPlayer>(views[0], "_player"), second = Field<AudioPlayer>(views[1], "_player");
			first.playPauseButton.onClick.Invoke();
			Assert.True(first.audioSource.isPlaying);
			second.playPauseButton.onClick.Invoke();
			Assert.True(second.audioSource.isPlaying);
			Assert.False(first.audioSource.isPlaying);
			Assert.Same(first.playIcon, first.playImage.sprite);
			Assert.Same(second.pauseIcon, second.playImage.sprite);
			Assert.True(EngineHost.RunUntil(() => Used("WIDGET_OPENED", ViewType.MySounds), 5));
		}

		[Fact]
		public void CalmMeDown_BreathesItsCircleInAndOut_AndItsUseIsCounted()
		{
			Home();
			var calm = Widget<MenuWidgetWidgetCalmMeDown>(ViewType.CalmMeDown);
			Image circle = Field<Image>(calm.GetComponentInChildren<BreathingAnimator>(), "_target");
			EngineHost.RunFrames(1);
			Assert.True(circle.transform.localScale.x < 0.75f && circle.color.a < 0.5f);
			Assert.True(EngineHost.RunUntil(() => circle.transform.localScale.x > 0.8f && circle.color.a > 0.6f, 5));

			Back(calm);
			Shown<MenuWidgets>(calm);
			Assert.True(EngineHost.RunUntil(() => Used("WIDGET_CLOSED", ViewType.CalmMeDown), 5));
			Assert.True(Used("WIDGET_OPENED", ViewType.CalmMeDown));
		}

		[Fact]
		public void Ambiance_ABuiltInPlaysItsGifFullScreenWithALoopingSound_AndABuiltInSoundPlaysOnceWithoutDelete()
		{
			MenuWidgetMyAmbiances menu = Ambiances();
			AmbianceView[] views = Views(menu);
			Assert.Equal(new[] { "builtin_cardiac_coherence", "builtin_calm_nothing" }, views.Select(v => v.title));
			Play(Field<AudioPlayer>(views[1], "_audioPlayer"));

			var popup = Popup<PopupPlayAmbiance>();
			RawImage screen = Field<RawImage>(popup, "_imageAnimated");
			AudioSource sound = Field<AudioPlayer>(popup, "_audioPlayer").audioSource;
			Assert.True(EngineHost.RunUntil(() => screen.texture.width == 1 && sound.isPlaying, 10)); // the GIF's 1×1 frame
			Assert.True(sound.loop);
			Assert.Equal("builtin_calm_nothing", Text(popup, "_titleLabel"));
			Texture frame = screen.texture;
			Assert.True(EngineHost.RunUntil(() => screen.texture != frame && screen.texture.width == 1, 5)); // the GIF runs
			Assert.True(File.Exists(AmbianceAssetCache.LocalPath(new AmbianceAsset(BuiltinAmbiances.CALM_IMG_ID, AmbianceAsset.Kind.ImageAnimated, "", "image/gif"))));
			popup.ClosePopup();

			Tap(Tiles(menu, "_soundsTilesParent", 3).First(t => t.asset.id == BuiltinAmbiances.SOOTHING_RELAXATION_SND_ID));
			popup = Popup<PopupPlayAmbiance>();
			sound = Field<AudioPlayer>(popup, "_audioPlayer").audioSource;
			Assert.True(EngineHost.RunUntil(() => sound.isPlaying, 10));
			Assert.False(sound.loop);
			Assert.False(Field<Button>(popup, "_deleteButton").gameObject.activeSelf);
			Assert.Empty(Rows("ambiance_assets"));
		}

		[Fact]
		public void OwnFiles_AreUploadedFromThePicker_ShownAndDeleted_AndACancelledPickAddsNothing()
		{
			MenuWidgetMyAmbiances menu = Ambiances();
			Click(menu, "_addImageGifButton"); // the picker answers "cancelled"
			EngineHost.RunFrames(5);
			Assert.Empty(Rows("ambiance_assets"));

			Environment.SetEnvironmentVariable("APP_PICK_FILE", TempFile("pluie.wav", Wav()));
			Click(menu, "_addSoundAssetButton");
			Assert.Equal("pluie", Tiles(menu, "_soundsTilesParent", 4).Last().asset.title);
			Environment.SetEnvironmentVariable("APP_PICK_FILE", TempFile("vagues.gif", Gif()));
			Click(menu, "_addImageGifButton");
			AmbianceAssetTile waves = Tiles(menu, "_imagesTilesParent", 3).Last();
			Assert.Equal(new[] { ("sound", "pluie", 0.5f), ("image_animated", "vagues", 0f) },
				Rows("ambiance_assets").Select(a => (a.Str("kind"), a.Str("title"), (float)a["duration"])));

			Tap(waves);
			var popup = Popup<PopupPlayAmbiance>();
			Assert.True(EngineHost.RunUntil(() => Field<RawImage>(popup, "_imageAnimated").texture.width == 1, 10));
			Click(popup, "_deleteButton");
			Click(Popup<PopupConfirm>(), "_validButton");
			Assert.True(EngineHost.RunUntil(() => popup == null, 10));
			Assert.Equal(new[] { "pluie" }, Rows("ambiance_assets").Select(a => a.Str("title")));
			Tiles(menu, "_imagesTilesParent", 2);
		}

		[Fact]
		public void Compose_RefusesAnUntitledAmbiance_SavesTwoUploadingEachBuiltInOnce_AndDeletesOne()
		{
			MenuWidgetMyAmbiances menu = Ambiances();
			foreach (var (title, sound) in new[] { ("Plage", BuiltinAmbiances.PLEASE_CALM_MY_MIND_SND_ID), ("Forêt", BuiltinAmbiances.HARMONY_RELAXATION_TUNES_SND_ID) })
			{
				Click(menu, "_composeButton");
				var compose = Popup<PopupComposeAmbiance>();
				Tap(Tiles(compose, "_imageTilesParent", 2).First(t => t.asset.title == BuiltinAmbiances.RELAXATION_IMG_ID));
				Tap(Tiles(compose, "_soundTilesParent", 3).First(t => t.asset.title == sound));
				Assert.False(Field<Button>(compose, "_saveButton").interactable);
				Type(compose, "_titleInput", title);
				Click(compose, "_saveButton");
				Assert.True(EngineHost.RunUntil(() => compose == null, 10));
			}
			Assert.True(EngineHost.RunUntil(() => Views(menu).Length == 4, 10));
			Assert.Equal(new[] { BuiltinAmbiances.RELAXATION_IMG_ID, BuiltinAmbiances.PLEASE_CALM_MY_MIND_SND_ID, BuiltinAmbiances.HARMONY_RELAXATION_TUNES_SND_ID },
				Rows("ambiance_assets").Select(a => a.Str("title")));
			Assert.Equal(new[] { "Plage", "Forêt" }, Rows("ambiances").Select(a => a.Str("title")));

			Click(Views(menu).First(v => v.title == "Plage"), "_deleteButton");
			Click(Popup<PopupConfirm>(), "_validButton");
			Assert.True(EngineHost.RunUntil(() => Views(menu).Length == 3, 10));
			Assert.Equal(new[] { "Forêt" }, Rows("ambiances").Select(a => a.Str("title")));
		}
	}
}
