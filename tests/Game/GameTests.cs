/*
 * Tests a game app's settings storage, content loading, sprite text wrapping, particle pooling and
 * object serialization against one shared game instance. The static constructor first writes small
 * image, font and sound files to a temporary folder and points the game's content root at it, so
 * every test loads real files from disk. Tests read private fields through reflection to check
 * state that has no public getter. Some tests change global state such as the object list or pool
 * preload amounts, and they restore or clear it so that other tests are not affected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Game;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Xunit;
using Vector2 = Microsoft.Xna.Framework.Vector2;

namespace Tests.Games
{
	public class GameTests
	{
		/// <summary>
		/// One game for all tests (Game.Instance is static), its content in a temporary folder.
		/// </summary>
		static readonly GameApp game = new GameApp(false, new Vector2(320, 240), true, new string[0]);

		/// <summary>
		/// Temporary folder that holds every content file the tests load; it is reused across runs.
		/// </summary>
		static readonly string content = Path.Combine(Path.GetTempPath(), "GameTestsContent");

		/// <summary>
		/// Runs once before any test, so the fixture files exist before the content root is set and
		/// before anything is loaded.
		/// </summary>
		static GameTests()
		{
			Directory.CreateDirectory(content);
			// Writes three frames, Walk_0 to Walk_2, which the animation test later counts.
			for (var i = 0; i < 3; i++)
				new Bitmap(2, 3).Save(Path.Combine(content, "Walk_" + i + ".png"));
			new Bitmap(8, 8).Save(Path.Combine(content, "FontImage.png"));
			new Bitmap(8, 3).Save(Path.Combine(content, "Sheet.png"));
			File.WriteAllText(Path.Combine(content, "Font.fnt"), "@FontImage\n32 0 6 2 2\n65 0 0 4 6\n66 4 0 3 5\n");
			// A mono 8-bit PCM .wav of 8000 samples: one second.
			using (var writer = new BinaryWriter(File.Create(Path.Combine(content, "Beep.wav"))))
			{
				// Writes a standard RIFF header: the chunk size is 36 header bytes plus 8000 data
				// bytes, and the fmt chunk gives PCM, one channel, 8000 Hz, a byte rate of 8000,
				// block align 1 and 8 bits per sample.
				writer.Write("RIFF".ToCharArray()); writer.Write(36 + 8000); writer.Write("WAVEfmt ".ToCharArray());
				writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(8000); writer.Write(8000);
				writer.Write((short)1); writer.Write((short)8); writer.Write("data".ToCharArray()); writer.Write(8000);
				writer.Write(new byte[8000]);
			}
			// This is set only after the files exist, so ContentLoad calls resolve names against
			// this folder.
			game.Content.RootDirectory = content;
		}

		[Fact]
		public void SettingsWrittenToStorageReadBack()
		{
			var file = "Tests\\PlayerInfo.ini";
			var user = new GameBase.UserSettingsValue { Language = "de", SoundsVolume = .25f, IsFullScreen = false, WindowedSize = new Vector2(640, 480.5f) };
			var level = new GameBase.LevelSettingsValue { Zoom = 2.5f, GameMode = GameBase.GameModes.NonInteractive };
			level.Rules.Add("a b");
			level.Rules.Add("c");
			global::Game.Game.WriteSettings(file, user);
			global::Game.Game.WriteSettings(file, level);

			// Both settings objects are read back from the same file, so writing one must not
			// erase the other.
			var user2 = (GameBase.UserSettingsValue)global::Game.Game.LoadSettings(global::Game.Game.OpenStorageStream(file, FileMode.Open), new GameBase.UserSettingsValue());
			var level2 = (GameBase.LevelSettingsValue)global::Game.Game.LoadSettings(global::Game.Game.OpenStorageStream(file, FileMode.Open), new GameBase.LevelSettingsValue());
			Assert.Equal(new object[] { "de", .25f, false, new Vector2(640, 480.5f) }, new object[] { user2.Language, user2.SoundsVolume, user2.IsFullScreen, user2.WindowedSize });
			Assert.Equal(new object[] { 2.5f, GameBase.GameModes.NonInteractive, "a b", "c" }, new object[] { level2.Zoom, level2.GameMode, level2.Rules[0], level2.Rules[1] });
			Assert.Equal(2, level2.Rules.Count);

			var unchanged = new GameBase.UserSettingsValue();
			// A missing file gives back the same default object without changes, which keeps its
			// default volume of .65.
			Assert.Same(unchanged, global::Game.Game.LoadSettings(global::Game.Game.OpenStorageStream("Tests\\Missing.ini", FileMode.Open), unchanged));
			Assert.Equal(.65f, unchanged.SoundsVolume);
			// Empties the file so that a later run starts without settings from this one.
			global::Game.Game.OpenStorageStream(file, FileMode.Truncate).Close();
		}

		[Fact]
		public void ContentLoadsAnimationFontAndSound()
		{
			var sprite = new Sprite(null);
			Assert.True(sprite.SetAnimation("Walk", Vector2.Zero, 1, 0, 1, true));
			// The count 3 matches the three Walk_ frames written by the static constructor.
			Assert.Equal(3, ((IList)typeof(Sprite).GetField("frameAnimationTextures", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sprite)).Count);
			Assert.Equal(new Vector2(7, 6), game.ContentLoad<SpriteFontWrapper>("Font").MeasureString("AB"));
			Assert.Equal("Beep.wav", game.ContentLoad<SoundEffect>("Beep.wav").Name);
			Assert.Null(game.ContentLoad<TextureSections>("Missing"));

			// A sheet of four 2x3 cells is cut by the cell size given.
			Assert.True(sprite.SetAnimation("Sheet", new Vector2(2, 3), 1, 0, 1, true));
			// The 8x3 sheet cut into 2x3 cells gives four frames, and the stored frame size is the
			// size that was asked for.
			Assert.Equal(new Vector2(2, 3), typeof(Sprite).GetField("animationFrameSize", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sprite));

			// A word wider than the 8 pixels of the sprite stays whole; the line breaks at the space.
			var text = new Sprite(game.ContentLoad<TextureSections>("FontImage")) { Font = game.ContentLoad<SpriteFontWrapper>("Font"), TextWordWrap = true, Text = "AAA B" };
			Assert.Equal(new[] { "AAA", "B" }, ((IEnumerable)typeof(Sprite).GetField("textLines", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(text)).Cast<string>());

			// A pool preloaded in play serves the next emitter of its folder and name.
			Particle.DisposeAll();
			var preloadAmounts = InternedSortedSpriteBatch.PreloadAmounts;
			InternedSortedSpriteBatch.PreloadAmounts = new Dictionary<string, uint> { { @"Pool\\Ball", 1 } };
			new Particle.Emitter("").Dispose();
			new Particle.Emitter("Walk"); // an emitter on screen: in play
			// The disposer is removed from the game's components so that only the Update call
			// below runs it, with 0.05 seconds elapsed and a total time of zero.
			var disposer = (Microsoft.Xna.Framework.GameComponent)Activator.CreateInstance(typeof(InternedSortedSpriteBatch).GetNestedType("DelayedDisposer", BindingFlags.NonPublic), true);
			global::Game.Game.Instance.Components.Remove(disposer);
			disposer.Update((Microsoft.Xna.Framework.GameTime)Activator.CreateInstance(typeof(Microsoft.Xna.Framework.GameTime), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { TimeSpan.Zero, TimeSpan.FromSeconds(.05) }, null));
			var reused = InternedSortedSpriteBatch.ReusedCount;
			new Particle.Emitter(@"Pool\Ball");
			// The emitter must take its sprite from the preloaded pool, which raises the reuse
			// count by exactly one.
			Assert.Equal(reused + 1, InternedSortedSpriteBatch.ReusedCount);
			Particle.DisposeAll();
			// Puts back the earlier preload table so that other tests see the global setting they
			// expect.
			InternedSortedSpriteBatch.PreloadAmounts = preloadAmounts;
		}

		[Fact]
		public void TypeClassesAndObjectsSavedAndLoaded()
		{
			var saved = new Coin.TypeClass { Appearing = "Fall", Layer = 3 };
			((GameObject.TypeClass.Polygon)saved.CollisionShape).Points[0].Point = new Vector2(-1, -2);
			using (var file = File.Create(Path.Combine(content, "Gold.got")))
				saved.Save(file);
			var type = (Coin.TypeClass)GameObject.TypeClass.Get("Gold");
			Assert.Equal(new object[] { "Fall", 3, new Vector2(-1, -2) }, new object[] { type.Appearing, type.Layer, ((GameObject.TypeClass.Polygon)type.CollisionShape).Points[0].Point });

			// Objects that an earlier test's level left behind are no part of this save.
			while (GameObject.GameObjects.Count > 0)
				GameObject.GameObjects[0].Dispose();
			type.Create(new Vector2(2, 3));
			type.Create(new Vector2(4, 5));
			using (var level = new MemoryStream())
			{
				GameObject.GameObjects.Save(level);
				while (GameObject.GameObjects.Count > 0)
					GameObject.GameObjects[0].Dispose();
				// Rewinds the stream so that Load reads from the start of what Save wrote.
				level.Position = 0;
				GameObject.GameObjects.Load(level);
			}
			Assert.Equal(new[] { new Vector2(2, 3), new Vector2(4, 5) }, new[] { GameObject.GameObjects[0].Position, GameObject.GameObjects[1].Position });
			// The loaded object must refer to the same type instance that Get returned, not to a
			// copy.
			Assert.Same(type, GameObject.GameObjects[1].Type);

			// A stream naming a type outside the game's own and plain data types is refused.
			using (var stream = new MemoryStream())
			{
				var formatter = new System.Runtime.Serialization.Formatters.Binary.HierarchicBinaryFormatter();
				formatter.Serialize(stream, new ArrayList { 1 });
				stream.Position = 0;
				// Reading the stream back must throw, even though the same formatter wrote it.
				Assert.Throws<System.Runtime.Serialization.SerializationException>(() => formatter.Deserialize(stream));
			}
		}
	}
}
