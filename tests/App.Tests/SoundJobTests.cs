/*
 * Each test opens a sound widget from Home by its view type and presses buttons reached through
 * their field names. It polls the engine loop with RunUntil until the awaited screen state shows,
 * then checks the screen, the files under persistentDataPath, PlayerPrefs and the server's rows.
 * Files that the app would get from a picker or a microphone are written to disk first and named
 * through the APP_PICK_FILE and APP_MICROPHONE_WAV environment variables. Dispose clears both
 * variables, because they belong to the whole process and would otherwise reach later tests.
 */
using System;
using System.IO;
using System.Linq;
using App.Menus;
using App.Popups;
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
	/// The calm and voice jobs (J54–J61) from the start: built-in sounds, the calm-me-down screen, ambiances played, own
	/// files added and deleted, ambiances composed and deleted, messages written and read aloud, recorded, the voices
	/// downloaded; each entered from the Widgets tab, results read on screen, in the files the app writes and on the
	/// server.
	/// </summary>
	public class SoundJobTests : JobTest
	{
		public override void Dispose()
		{
			Environment.SetEnvironmentVariable("APP_PICK_FILE", null);
			Environment.SetEnvironmentVariable("APP_MICROPHONE_WAV", null);
			base.Dispose();
		}

		/// <summary>
		/// True once the server has a usage event of that type whose data.feature equals the enum
		/// name, for example "MySounds".
		/// </summary>
		static bool Used(string eventType, ViewType widget)
			=> Rows("usage_events").Any(e => e.Str("event_type") == eventType && e.Obj("data").Str("feature") == widget.ToString());

		static MenuWidgetMyAmbiances Ambiances()
		{
			Home();
			var menu = Widget<MenuWidgetMyAmbiances>(ViewType.MyAmbiances);
			// The menu starts with two views, the two built-in ambiances, and it is returned only
			// once both are shown.
			Assert.True(EngineHost.RunUntil(() => Views(menu).Length == 2, 10));
			return menu;
		}

		static AmbianceView[] Views(MenuWidgetMyAmbiances menu) => Field<Transform>(menu, "_viewsParent").GetComponentsInChildren<AmbianceView>();

		/// <summary>The asset tiles under the screen's parent, once they show the given number.</summary>
		static AmbianceAssetTile[] Tiles(Component screen, string parent, int count)
		{
			// The parent's name is passed as the failure message, so a timeout tells which tile
			// list never reached count; the tiles are read again once it has.
			Assert.True(EngineHost.RunUntil(() => Field<Transform>(screen, parent).GetComponentsInChildren<AmbianceAssetTile>().Length == count, 10), parent);
			return Field<Transform>(screen, parent).GetComponentsInChildren<AmbianceAssetTile>();
		}

		static void Tap(AmbianceAssetTile tile) => Click(tile, "_button");

		/// <summary>Presses the player's play button once its sound is loaded (the scene's blank clip lasts one sample) and its Start has hooked the button.</summary>
		static void Play(AudioPlayer player)
		{
			Assert.True(EngineHost.RunUntil(() => player.audioSource.clip.samples > 1, 10));
			EngineHost.Step();
			player.playPauseButton.onClick.Invoke();
		}

		/// <summary>A file of the given bytes, named so, where a picker or a microphone setting can name it.</summary>
		static string TempFile(string name, byte[] bytes)
		{
			// Files go to persistentDataPath/picked; a second call with the same name overwrites
			// the file.
			string dir = Path.Combine(Application.persistentDataPath, "picked");
			Directory.CreateDirectory(dir);
			File.WriteAllBytes(Path.Combine(dir, name), bytes);
			return Path.Combine(dir, name);
		}

		/// <summary>Half a second of a 16-bit mono 440 Hz tone at 8 kHz (silent when quiet), as a WAV file.</summary>
		static byte[] Wav(bool quiet = true)
		{
			var ms = new MemoryStream();
			var w = new BinaryWriter(ms);
			// The RIFF size is 36 header bytes after that field plus 8000 data bytes. The fmt
			// chunk gives PCM (1), one channel, 8000 Hz, 16000 bytes a second (8000 × 2), a 2-byte
			// block and 16 bits.
			w.Write("RIFF".ToCharArray()); w.Write(36 + 8000); w.Write("WAVEfmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1);
			w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16); w.Write("data".ToCharArray()); w.Write(8000);
			// 4000 samples of 2 bytes fill the 8000 data bytes, which is 0.5 s at 8000 Hz. The
			// loud tone peaks at 8000 out of 32767.
			for (int i = 0; i < 4000; i++) w.Write(quiet ? (short)0 : (short)(8000 * Math.Sin(i * 2 * Math.PI * 440 / 8000)));
			return ms.ToArray();
		}

		static byte[] Gif() => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Resources", "Ambiances", "blank_gif.bytes"));

		[Fact]
		public void Sounds_ListTheBuiltIns_AndPlayOneAtATime()
		{
			Home();
			var menu = Widget<MenuWidgetMySounds>(ViewType.MySounds);
			SoundView[] views = menu.GetComponentsInChildren<SoundView>();
			// The five built-in sounds are listed in this fixed order, and their titles are the
			// sound ids.
			Assert.Equal(new[] { BuiltinAmbiances.CARDIAC_SND_ID, BuiltinAmbiances.PLEASE_CALM_MY_MIND_SND_ID, BuiltinAmbiances.SOOTHING_RELAXATION_SND_ID,
				BuiltinAmbiances.HARMONY_RELAXATION_TUNES_SND_ID, BuiltinAmbiances.CALM_SND_ID }, views.Select(v => Text(v, "_title")));
			EngineHost.RunFrames(2);

			AudioPlayer first = Field<AudioPlayer>(views[0], "_player"), second = Field<AudioPlayer>(views[1], "_player");
			// Starting the second player stops the first, and the icons follow: the first shows
			// play, the second shows pause.
			first.playPauseButton.onClick.Invoke();
			Assert.True(first.audioSource.isPlaying);
			second.playPauseButton.onClick.Invoke();
			Assert.True(second.audioSource.isPlaying);
			Assert.False(first.audioSource.isPlaying);
			Assert.Same(first.playIcon, first.playImage.sprite);
			Assert.Same(second.pauseIcon, second.playImage.sprite);
			// The opening is recorded on the server some frames later, so it is polled rather than
			// read at once.
			Assert.True(EngineHost.RunUntil(() => Used("WIDGET_OPENED", ViewType.MySounds), 5));
		}

		[Fact]
		public void CalmMeDown_BreathesItsCircleInAndOut_AndItsUseIsCounted()
		{
			Home();
			var calm = Widget<MenuWidgetWidgetCalmMeDown>(ViewType.CalmMeDown);
			Image circle = Field<Image>(calm.GetComponentInChildren<BreathingAnimator>(), "_target");
			EngineHost.RunFrames(1);
			// One frame in, the circle is small and faint (scale under 0.75, alpha under 0.5);
			// within five it grows past 0.8 and 0.6.
			Assert.True(circle.transform.localScale.x < 0.75f && circle.color.a < 0.5f);
			Assert.True(EngineHost.RunUntil(() => circle.transform.localScale.x > 0.8f && circle.color.a > 0.6f, 5));

			// Going back to the widgets list records WIDGET_CLOSED, and the opening was recorded
			// as well.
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
			// Playing the second built-in ambiance opens the full-screen popup, which shows its
			// GIF and loops its sound.
			Play(Field<AudioPlayer>(views[1], "_audioPlayer"));

			var popup = Popup<PopupPlayAmbiance>();
			RawImage screen = Field<RawImage>(popup, "_imageAnimated");
			AudioSource sound = Field<AudioPlayer>(popup, "_audioPlayer").audioSource;
			Assert.True(EngineHost.RunUntil(() => screen.texture.width == 1 && sound.isPlaying, 10)); // the GIF's 1×1 frame
			Assert.True(sound.loop);
			Assert.Equal("builtin_calm_nothing", Text(popup, "_titleLabel"));
			Texture frame = screen.texture;
			Assert.True(EngineHost.RunUntil(() => screen.texture != frame && screen.texture.width == 1, 5)); // the GIF runs
			// The built-in GIF is written into the local asset cache under the calm image id.
			Assert.True(File.Exists(AmbianceAssetCache.LocalPath(new AmbianceAsset(BuiltinAmbiances.CALM_IMG_ID, AmbianceAsset.Kind.ImageAnimated, "", "image/gif"))));
			popup.ClosePopup();

			// Of the three sound tiles, the soothing one plays once without looping and shows no
			// delete button. Playing built-ins adds no ambiance_assets row.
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

			// A silent half-second WAV named pluie.wav becomes the sound "pluie". The sound tiles
			// grow from three to four, and the image tiles from two to three after the GIF. The
			// rows store 0.5 s for the sound and 0 for the GIF.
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
			// Unity's equality makes the destroyed popup compare equal to null, so this waits
			// until it has closed.
			Assert.True(EngineHost.RunUntil(() => popup == null, 10));
			// Only the GIF's row is removed, and the image tiles return to the two built-ins.
			Assert.Equal(new[] { "pluie" }, Rows("ambiance_assets").Select(a => a.Str("title")));
			Tiles(menu, "_imagesTilesParent", 2);
		}

		[Fact]
		public void Compose_RefusesAnUntitledAmbiance_SavesTwoUploadingEachBuiltInOnce_AndDeletesOne()
		{
			MenuWidgetMyAmbiances menu = Ambiances();
			// Both ambiances use the same built-in image with a different built-in sound. Save
			// stays disabled until a title is typed.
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
			// The image used twice is uploaded once and each sound once, which makes three asset
			// rows; with the two built-ins there are four views.
			Assert.Equal(new[] { BuiltinAmbiances.RELAXATION_IMG_ID, BuiltinAmbiances.PLEASE_CALM_MY_MIND_SND_ID, BuiltinAmbiances.HARMONY_RELAXATION_TUNES_SND_ID },
				Rows("ambiance_assets").Select(a => a.Str("title")));
			Assert.Equal(new[] { "Plage", "Forêt" }, Rows("ambiances").Select(a => a.Str("title")));

			Click(Views(menu).First(v => v.title == "Plage"), "_deleteButton");
			Click(Popup<PopupConfirm>(), "_validButton");
			Assert.True(EngineHost.RunUntil(() => Views(menu).Length == 3, 10));
			Assert.Equal(new[] { "Forêt" }, Rows("ambiances").Select(a => a.Str("title")));
		}
	
		static MenuWidgetPreRecordedMessages Messages()
		{
			Home();
			return Widget<MenuWidgetPreRecordedMessages>(ViewType.PreRecordedMessages);
		}

		static TTSView[] Written(MenuWidgetPreRecordedMessages menu) => Field<Transform>(menu, "_viewsParent").GetComponentsInChildren<TTSView>();

		static void Write(MenuWidgetPreRecordedMessages menu, string button, string text, Component view = null)
		{
			// Clicks the button on the view when one is given, otherwise on the menu, then types
			// into the edit popup and confirms.
			Click((Component)view ?? menu, button);
			var edit = Popup<PopupEditMessage>();
			Type(edit, "_label", text);
			Click(edit, "_okButton");
			EngineHost.RunFrames(2);
		}

		static string EdgeCache => Path.Combine(Application.persistentDataPath, "tts_cache", "edge");

		[Fact]
		public void Messages_TwoWritten_AreReadAloudByTheServerAndCached_ShownFullScreen_Edited_AndDeletedOnlyOnConfirm()
		{
			MenuWidgetPreRecordedMessages menu = Messages();
			// Six messages are there before any is written, so new ones start at index 6; they are
			// kept in PlayerPrefs under messages_key.
			Assert.Equal(6, Written(menu).Length);
			Write(menu, "_writeButton", "J'ai besoin d'une pause");
			Write(menu, "_writeButton", "Parle plus lentement");
			Assert.Equal(new[] { "J'ai besoin d'une pause", "Parle plus lentement" }, Written(menu).Skip(6).Select(v => v.text));
			Assert.Contains("Parle plus lentement", PlayerPrefs.GetString("messages_key"));

			TTSView pause = Written(menu)[6];
			Click(pause, "_playButton");
			AudioSource voice = Field<AudioSource>(pause, "_audio");
			Assert.True(EngineHost.RunUntil(() => voice.isPlaying, 10));
			// The length is checked against 0.5 + 0.06 s per character, give or take 0.05. For
			// "J'ai besoin d'une pause" (23 characters) that is 1.88 s, so 1.83 to 1.93.
			Assert.InRange(voice.clip.length, 0.5f + 0.06f * pause.text.Length - 0.05f, 0.5f + 0.06f * pause.text.Length + 0.05f); // the server's render
			// The rendered voice is cached as exactly one mp3 in the edge cache folder.
			Assert.Single(Directory.GetFiles(EdgeCache, "*.mp3"));
			// The background button shows the message full screen in a popup.
			Click(pause, "_bkgButton");
			Assert.Equal("J'ai besoin d'une pause", Text(Popup<PopupShowMessage>(), "_label"));
			Click(Popup<PopupShowMessage>(), "_okButton");

			Write(menu, "_editButton", "Parle plus lentement, s'il te plaît", Written(menu)[7]);
			Assert.Equal("Parle plus lentement, s'il te plaît", Written(menu)[7].text);
			// A cancelled confirmation keeps all eight messages; a confirmed one removes "pause"
			// from the screen and from PlayerPrefs.
			Click(Written(menu)[6], "_deleteButton");
			Click(Popup<PopupConfirm>(), "_cancelButton");
			EngineHost.RunFrames(2);
			Assert.Equal(8, Written(menu).Length);
			Click(Written(menu)[6], "_deleteButton");
			Click(Popup<PopupConfirm>(), "_validButton");
			EngineHost.RunFrames(2);
			Assert.Equal(new[] { "Parle plus lentement, s'il te plaît" }, Written(menu).Skip(6).Select(v => v.text));
			Assert.DoesNotContain("pause", PlayerPrefs.GetString("messages_key"));
		}

		[Fact]
		public void Recording_FromTheMicrophone_IsSavedAsAWavUnderItsName_AndPlaysBack()
		{
			// The fake microphone gives the loud tone, and half a second of game time passes
			// between start and stop.
			Environment.SetEnvironmentVariable("APP_MICROPHONE_WAV", TempFile("voix.wav", Wav(quiet: false)));
			MenuWidgetPreRecordedMessages menu = Messages();
			Click(menu, "_recordButton");
			var record = Popup<PopupRecordMic>();
			Click(record, "_startButton");
			float start = Time.time;
			EngineHost.RunUntil(() => Time.time > start + 0.5f, 5);
			Click(record, "_stopButton");
			Type(record, "_inputName", "maman");
			Click(record, "_saveButton");

			SoundMessageView message = null;
			Assert.True(EngineHost.RunUntil(() => (message = menu.GetComponentInChildren<SoundMessageView>()) != null, 10));
			Assert.Equal("maman", Text(message, "_title"));
			// The recording is saved as RecordedWaves/maman_*.wav, and the view's id is that
			// file's path.
			string wav = Assert.Single(Directory.GetFiles(Path.Combine(Application.persistentDataPath, "RecordedWaves"), "maman_*.wav"));
			Assert.Equal(wav, message.id);
			Assert.InRange(message.GetComponentInChildren<AudioSource>().clip.length, 0.4f, 1.5f);
			AudioPlayer player = Field<AudioPlayer>(message, "_player");
			Play(player);
			Assert.True(player.audioSource.isPlaying);
			// The noise detector's hold count is 1 while the playback runs and back to 0 one frame
			// after it ends.
			Assert.Equal(1, Field<int>(App.noiseDetector, "_playbackHoldCount"));
			Assert.True(EngineHost.RunUntil(() => !player.audioSource.isPlaying, 5));
			EngineHost.Step();
			Assert.Equal(0, Field<int>(App.noiseDetector, "_playbackHoldCount"));
		}

		static VoiceRowView Row(PopupVoices popup, string id) => popup.GetComponentsInChildren<VoiceRowView>().FirstOrDefault(r => r.id == id);
		/// <summary>
		/// A voice counts as registered when the TTS service's voice list holds its id.
		/// </summary>
		static bool Registered(string id) => BrarezaTTSService.instance.voices.Any(v => v.id == id);
		static string Voices => Path.Combine(Application.persistentDataPath, "voices");
		const string Local = "fr_FR-siwis-medium", Edge = "fr-FR-edge-male-1";

		static PopupVoices OpenVoices(MenuWidgetPreRecordedMessages menu)
		{
			Click(menu, "_voiceButton");
			var popup = Popup<PopupVoices>();
			// The popup is returned once its three voice rows are shown.
			Assert.True(EngineHost.RunUntil(() => popup.GetComponentsInChildren<VoiceRowView>().Length == 3, 10));
			return popup;
		}

		/// <summary>
		/// Waits for the row's private state, and names the expected state in the failure message.
		/// </summary>
		static void Await(VoiceRowView row, VoiceRowView.RowState state) => Assert.True(EngineHost.RunUntil(() => Field<VoiceRowView.RowState>(row, "_state") == state, 10), state.ToString());

		[Fact]
		public void Voices_ALocalVoiceIsCancelledDownloadedUpdatedAndChosen_AnEdgeVoiceComesBack_AndADeletedChoiceIsNotKept()
		{
			MenuWidgetPreRecordedMessages menu = Messages();
			// A tar with a single entry, voices/fr, whose extracted content is checked after the
			// download.
			var tar = new MemoryStream(); // the espeak data may come as a tar
			using (var writer = new System.Formats.Tar.TarWriter(tar, System.Formats.Tar.TarEntryFormat.Ustar, true))
				writer.WriteEntry(new System.Formats.Tar.UstarTarEntry(System.Formats.Tar.TarEntryType.RegularFile, "voices/fr") { DataStream = new MemoryStream(new byte[] { 0x66, 0x72 }) });
			lock (Db.Lock)
			{
				// The seed keeps the tar bytes as an ASCII string, and the local voice's manifest
				// lists one more file for it.
				Db.Seed.Obj("voice_files")["espeak-ng-data.tar"] = System.Text.Encoding.ASCII.GetString(tar.ToArray());
				Db.Seed.Obj("voice_manifest").Arr("voices").OfType<System.Text.Json.Nodes.JsonObject>().Single(v => v.Str("id") == Local).Arr("files")
					.Add(new System.Text.Json.Nodes.JsonObject { ["name"] = "espeak-ng-data.tar", ["url"] = "https://api.voices.example/api/public/tts/voices/files/espeak-ng-data.tar" });
			}
			PopupVoices popup = OpenVoices(menu);
			VoiceRowView local = Row(popup, Local);
			// A download cancelled at once returns the row to Available. Five more frames show no
			// metadata file and no registration.
			Click(local, "_downloadButton");
			Click(local, "_cancelButton");
			Await(local, VoiceRowView.RowState.Available);
			EngineHost.RunFrames(5);
			Assert.False(File.Exists(Path.Combine(Voices, Local + ".meta.json")) || Registered(Local));

			Click(local, "_downloadButton");
			Await(local, VoiceRowView.RowState.Downloaded);
			Assert.True(Registered(Local));
			Assert.Equal("placeholder model, version 1", File.ReadAllText(Path.Combine(Voices, Local + ".onnx")));
			Assert.Equal("fr", File.ReadAllText(Path.Combine(Voices, Local + ".espeak-ng-data", "voices", "fr")));
			popup.ClosePopup();
			// Changing the seeded model makes the reopened popup offer an update, and the update
			// replaces the file's content.
			lock (Db.Lock) Db.Seed.Obj("voice_files")[Local + ".onnx"] = "placeholder model, version 2";
			popup = OpenVoices(menu);
			local = Row(popup, Local);
			Assert.Equal(VoiceRowView.RowState.Updatable, Field<VoiceRowView.RowState>(local, "_state"));
			Click(local, "_updateButton");
			Await(local, VoiceRowView.RowState.Downloaded);
			Assert.Equal("placeholder model, version 2", File.ReadAllText(Path.Combine(Voices, Local + ".onnx")));

			VoiceRowView edge = Row(popup, Edge);
			// Deleting the edge voice unregisters it, and downloading it again registers it again.
			Click(edge, "_deleteButton");
			Assert.False(Registered(Edge));
			Click(edge, "_downloadButton");
			Await(edge, VoiceRowView.RowState.Downloaded);
			Assert.True(Registered(Edge));

			Click(popup, "_fallbackButton");
			var fallback = Popup<PopupFallbackVoice>();
			EngineHost.RunFrames(2);
			VoiceRowView[] choices = fallback.GetComponentsInChildren<VoiceRowView>();
			// Only the system voice and the downloaded local voice are offered as fallbacks; the
			// edge voice is not.
			Assert.Equal(new[] { PopupFallbackVoice.ValueOs, "local:" + Local }, choices.Select(r => r.id));
			choices[1].toggleRadio.toggle.isOn = true;
			Click(fallback, "_okButton");
			Assert.Equal("local:" + Local, PlayerPrefs.GetString("tts_voice_fallback"));

			local.toggleRadio.toggle.isOn = true; // chosen, then deleted: OK keeps no voice
			Click(local, "_deleteButton");
			Assert.False(File.Exists(Path.Combine(Voices, Local + ".onnx")));
			Click(popup, "_okButton");
			Assert.NotEqual(Local, PlayerPrefs.GetString("tts_voice"));
		}
	}
}
