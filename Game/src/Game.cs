using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace Game
{
	/// <summary>
	/// The game's own layer over the XNA game: per-user storage, the INI settings, content loaded
	/// by name from Content.RootDirectory, the simulation clock and the end-of-draw event.
	/// </summary>
	public abstract class Game : Microsoft.Xna.Framework.Game
	{
		/// <summary>
		/// The running game; GameBase is the only class built on this one.
		/// </summary>
		public static GameBase Instance { get; private set; }

		protected Game(bool fullScreen, Vector2 windowedSize, string[] args)
		{
			Instance = this as GameBase;
			var graphics = new GraphicsDeviceManager(this);
			graphics.IsFullScreen = fullScreen;
			// Full screen takes the display's size; a window keeps the manager's default until a
			// size has been saved.
			if (fullScreen)
				windowedSize = new Vector2(GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Width, GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height);
			if (windowedSize != Vector2.Zero)
			{
				graphics.PreferredBackBufferWidth = (int)windowedSize.X;
				graphics.PreferredBackBufferHeight = (int)windowedSize.Y;
			}
			TargetElapsedTime = TimeSpan.FromSeconds(1 / 60d);
			Content.RootDirectory = "Content";
		}

		#region Storage and settings
		/// <summary>
		/// The player's own files (settings, profiles, logs) live in a "Game" folder under the
		/// user's local application data, apart from the installed content.
		/// </summary>
		static readonly string StorageFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Game");

		/// <summary>
		/// Opens a file of the player's storage; path uses backslashes, e.g. "Slot0\PlayerInfo.ini".
		/// Opening a file that does not exist gives null; the other modes create its folder.
		/// </summary>
		public static Stream OpenStorageStream(string path, FileMode mode)
		{
			var file = Path.Combine(StorageFolder, path.Replace('\\', Path.DirectorySeparatorChar));
			if (mode == FileMode.Open && !File.Exists(file))
				return null;
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			return File.Open(file, mode);
		}

		/// <summary>
		/// Reads the "[Field]" sections that GameBase.SaveSettings and WriteSettings write into the
		/// public fields of settings, which it returns (a struct comes back as the boxed copy that
		/// was filled). A null stream gives settings unchanged. Lists and dictionaries are filled
		/// in place from one item per line, a dictionary entry being "key value". Fields without a
		/// section, or whose value does not parse, keep their value. The stream is closed.
		/// </summary>
		public static object LoadSettings(Stream stream, object settings)
		{
			if (stream == null)
				return settings;
			Dictionary<string, List<string>> sections;
			using (var reader = new StreamReader(stream))
				sections = ReadSections(reader);
			foreach (var field in settings.GetType().GetFields())
			{
				List<string> lines;
				if (field.IsLiteral || !sections.TryGetValue(field.Name, out lines))
					continue;
				try
				{
					var type = field.FieldType;
					if (typeof(IDictionary).IsAssignableFrom(type) || typeof(IList).IsAssignableFrom(type) && !type.IsArray)
					{
						var collection = field.GetValue(settings);
						if (collection == null)
							field.SetValue(settings, collection = Activator.CreateInstance(type));
						var types = type.GetGenericArguments();
						if (collection is IDictionary)
						{
							((IDictionary)collection).Clear();
							foreach (var line in lines)
							{
								var keyValue = line.Split(new[] { ' ' }, 2);
								((IDictionary)collection)[ParseSetting(keyValue[0], types[0])] = ParseSetting(keyValue.Length > 1 ? keyValue[1] : "", types[1]);
							}
						}
						else
						{
							((IList)collection).Clear();
							foreach (var line in lines)
								((IList)collection).Add(ParseSetting(line, types[0]));
						}
					}
					// An empty section is an empty string; other types need a value line.
					else if (lines.Count > 0 || type == typeof(string))
						field.SetValue(settings, ParseSetting(lines.Count > 0 ? lines[0] : "", type));
				}
				catch
				{
				}
			}
			return settings;
		}

		/// <summary>
		/// Reads the settings from a content file (not from storage); a missing file leaves
		/// settings unchanged.
		/// </summary>
		public static object LoadSettings(string path, object settings)
		{
			var bytes = Instance.ContentLoad<byte[]>(path);
			return bytes == null ? settings : LoadSettings(new MemoryStream(bytes), settings);
		}

		/// <summary>
		/// Writes the public fields of settings in SaveSettings' format, sorted by name, and
		/// leaves the stream open at the end of what it wrote.
		/// </summary>
		public static void WriteSettings(Stream stream, object settings)
		{
			WriteSections(stream, SettingsSections(settings, new Dictionary<string, List<string>>()));
		}

		/// <summary>
		/// Merges the fields of settings into the storage file at path: sections of other fields
		/// already in the file stay, so several objects can share one file (PlayerInfo.ini).
		/// </summary>
		public static void WriteSettings(string path, object settings)
		{
			var sections = new Dictionary<string, List<string>>();
			using (var stream = OpenStorageStream(path, FileMode.Open))
				if (stream != null)
					sections = ReadSections(new StreamReader(stream));
			using (var stream = OpenStorageStream(path, FileMode.Create))
				WriteSections(stream, SettingsSections(settings, sections));
		}

		static Dictionary<string, List<string>> ReadSections(TextReader reader)
		{
			var sections = new Dictionary<string, List<string>>();
			List<string> lines = null;
			string line;
			while ((line = reader.ReadLine()) != null)
				if (line.Trim().StartsWith("[") && line.Trim().EndsWith("]"))
					sections[line.Trim().Substring(1, line.Trim().Length - 2)] = lines = new List<string>();
				else if (lines != null)
					lines.Add(line);
			// The blank line closing each section is no value.
			foreach (var values in sections.Values)
				while (values.Count > 0 && values[values.Count - 1].Trim() == "")
					values.RemoveAt(values.Count - 1);
			return sections;
		}

		static Dictionary<string, List<string>> SettingsSections(object settings, Dictionary<string, List<string>> sections)
		{
			foreach (var field in settings.GetType().GetFields())
			{
				var value = field.GetValue(settings);
				var lines = sections[field.Name] = new List<string>();
				if (value is IDictionary)
					foreach (DictionaryEntry entry in (IDictionary)value)
						lines.Add(FormatSetting(entry.Key) + " " + FormatSetting(entry.Value));
				else if (value is IList)
					foreach (var item in (IList)value)
						lines.Add(FormatSetting(item));
				else if (value != null)
					lines.Add(FormatSetting(value));
			}
			return sections;
		}

		static void WriteSections(Stream stream, Dictionary<string, List<string>> sections)
		{
			var names = new List<string>(sections.Keys);
			names.Sort((lhs, rhs) => lhs.CompareTo(rhs));
			var writer = new StreamWriter(stream, new UTF8Encoding(false));
			foreach (var name in names)
			{
				writer.WriteLine("[" + name + "]");
				foreach (var line in sections[name])
					writer.WriteLine(line);
				writer.WriteLine();
			}
			writer.Flush();
		}

		static string FormatSetting(object value)
		{
			return value is Vector2 ? ((Vector2)value).X.ToString(CultureInfo.InvariantCulture) + ' ' + ((Vector2)value).Y.ToString(CultureInfo.InvariantCulture) :
				value is float ? ((float)value).ToString(CultureInfo.InvariantCulture) :
				value is double ? ((double)value).ToString(CultureInfo.InvariantCulture) :
				value == null ? "" : value.ToString();
		}

		static object ParseSetting(string text, Type type)
		{
			if (type == typeof(string))
				return text;
			if (type == typeof(Vector2))
			{
				var xy = text.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
				return new Vector2(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture));
			}
			if (type.IsEnum)
				return Enum.Parse(type, text, true);
			return Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
		}
		#endregion

		#region Content
		/// <summary>
		/// Loaded assets by lower-case content name; one name may hold several types (an image
		/// and a sound of the same name).
		/// </summary>
		readonly Dictionary<string, List<object>> content = new Dictionary<string, List<object>>();
		static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif" };

		/// <summary>
		/// Extensions (without dot) of files that are no assets of their own, such as particle
		/// definitions: GetFiles with no extension skips them.
		/// </summary>
		public readonly List<string> ContentLoadExcludeExtensions = new List<string>();

		/// <summary>
		/// Stopwatch ticks spent loading content since it was last set to 0.
		/// </summary>
		public long LoadingTicks;

		string ContentFile(string name)
		{
			return Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Content.RootDirectory), name.Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar));
		}

		/// <summary>
		/// Loads the asset name (relative to the content root, backslashes, "..\" for the
		/// program's folder) once and keeps it: images (.png ...) as TextureSections or Texture2D,
		/// .wav as SoundEffect, .fnt bitmap fonts (SpriteFontExternalImages) as SpriteFontWrapper,
		/// which may be named without extension; byte[] and .got type classes by their file name.
		/// A missing file, or a type no file gives, yields null.
		/// </summary>
		public object ContentLoad(string name, Type type)
		{
			if (string.IsNullOrEmpty(name))
				return null;
			var key = name.Replace('/', '\\').ToLowerInvariant();
			List<object> loaded;
			if (content.TryGetValue(key, out loaded))
				foreach (var item in loaded)
					if (type.IsInstanceOfType(item))
						return item;
			var start = Stopwatch.GetTimestamp();
			object ret = null;
			if (type == typeof(TextureSections))
			{
				var texture = ContentLoad<Texture2D>(name);
				if (texture != null)
					ret = new TextureSections(texture) { Name = name };
			}
			else
			{
				var file = FindContentFile(name,
					type == typeof(Texture2D) ? ImageExtensions :
					type == typeof(SoundEffect) ? new[] { ".wav" } :
					type.IsAssignableFrom(typeof(SpriteFontExternalImages)) ? new[] { ".fnt" } : null);
				if (file != null && type == typeof(byte[]))
					ret = File.ReadAllBytes(file);
				else if (file != null)
					using (var stream = File.OpenRead(file))
						if (type == typeof(Texture2D))
						{
							var texture = Texture2D.FromStream(GraphicsDevice, stream);
							if (texture != null)
								texture.Name = name;
							ret = texture;
						}
						else if (type == typeof(SoundEffect))
						{
							var sound = SoundEffect.FromStream(stream);
							if (sound != null)
								sound.Name = name;
							ret = sound;
						}
						else if (type.IsAssignableFrom(typeof(SpriteFontExternalImages)))
							ret = SpriteFontExternalImages.FromStream(stream);
						else if (typeof(GameObject.TypeClass).IsAssignableFrom(type))
							ret = GameObject.TypeClass.Load(stream);
			}
			LoadingTicks += Stopwatch.GetTimestamp() - start;
			if (ret != null)
				AddToContent(name, ret);
			return ret;
		}

		public T ContentLoad<T>(string name)
		{
			var ret = ContentLoad(name, typeof(T));
			return ret is T ? (T)ret : default(T);
		}

		/// <summary>
		/// Keeps an asset made elsewhere, so ContentLoad of name gives it from now on.
		/// </summary>
		public void AddToContent(string name, object asset)
		{
			var key = name.Replace('/', '\\').ToLowerInvariant();
			List<object> loaded;
			if (!content.TryGetValue(key, out loaded))
				content.Add(key, loaded = new List<object>());
			loaded.Insert(0, asset);
		}

		/// <summary>
		/// The file for name in its folder, its case ignored: with extensions given, a file of one
		/// of them named name or name plus the extension; else the file named name.
		/// </summary>
		string FindContentFile(string name, string[] extensions)
		{
			var full = ContentFile(name);
			var folder = Path.GetDirectoryName(full);
			var fileName = Path.GetFileName(full);
			if (Directory.Exists(folder))
				foreach (var file in Directory.GetFiles(folder))
					if (string.Equals(Path.GetFileName(file), fileName, StringComparison.OrdinalIgnoreCase) ? extensions == null || Array.IndexOf(extensions, Path.GetExtension(file).ToLowerInvariant()) != -1 :
						extensions != null && Array.IndexOf(extensions, Path.GetExtension(file).ToLowerInvariant()) != -1 && string.Equals(Path.GetFileNameWithoutExtension(file), fileName, StringComparison.OrdinalIgnoreCase))
						return file;
			return null;
		}

		/// <summary>
		/// Content names (relative to the content root, backslashes) of the files below the folder
		/// of path whose names start with path, its case ignored, e.g. "Sprites\Walk" finds
		/// "Sprites\Walk_0". With an extension (without dot) only files of that extension, named
		/// with it; with null every file but those of ContentLoadExcludeExtensions, named without
		/// extension.
		/// </summary>
		public string[] GetFiles(string path, string extension)
		{
			path = (path ?? "").Replace('/', '\\');
			if (path == ".." || path.EndsWith("\\.."))
				path += "\\";
			var folder = path.Substring(0, path.LastIndexOf('\\') + 1);
			var directory = ContentFile(folder);
			var files = new List<string>();
			if (Directory.Exists(directory))
				foreach (var file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
				{
					var name = folder + file.Substring(directory.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '\\');
					var fileExtension = Path.GetExtension(file).TrimStart('.');
					if (name.StartsWith(path, StringComparison.OrdinalIgnoreCase))
						if (extension != null ? string.Equals(fileExtension, extension, StringComparison.OrdinalIgnoreCase) :
							!ContentLoadExcludeExtensions.Exists(excluded => string.Equals(excluded, fileExtension, StringComparison.OrdinalIgnoreCase)))
						{
							if (extension == null)
								name = name.Substring(0, name.Length - Path.GetExtension(file).Length);
							if (!files.Contains(name))
								files.Add(name);
						}
				}
			return files.ToArray();
		}

		bool preloadContent;
		/// <summary>
		/// Setting it to true loads every image and sound of the content at once, so that play
		/// does not wait for them later.
		/// </summary>
		public bool PreloadContent
		{
			get { return preloadContent; }
			set
			{
				if (value && !preloadContent)
				{
					foreach (var extension in ImageExtensions)
						foreach (var file in GetFiles("", extension.Substring(1)))
							ContentLoad<TextureSections>(file.Substring(0, file.Length - extension.Length));
					foreach (var file in GetFiles("", "wav"))
						ContentLoad<SoundEffect>(file);
				}
				preloadContent = value;
			}
		}
		#endregion

		#region Simulation and timing
		/// <summary>
		/// While true, SimulationTime runs on with game time.
		/// </summary>
		public bool Simulating { get; set; }
		/// <summary>
		/// Simulation steps since ResetSimulationTime; SimulationStepsPerSecond of them pass each
		/// second of game time while Simulating.
		/// </summary>
		public double SimulationTime { get; private set; }
		public float SimulationStepsPerSecond { get; set; } = 1f;
		/// <summary>
		/// Set whenever SimulationTime advances; callers clear it to see whether it advanced since.
		/// </summary>
		public bool Simulated { get; set; }
		/// <summary>
		/// The game time of the last update.
		/// </summary>
		public GameTime Time { get; private set; } = new GameTime();

		public void ResetSimulationTime()
		{
			SimulationTime = 0;
			WorstFPLS = 0;
		}

		long lastElapsedTicks = Stopwatch.GetTimestamp();
		/// <summary>
		/// Stopwatch ticks since this was last read.
		/// </summary>
		public long ElapsedTicks
		{
			get
			{
				var now = Stopwatch.GetTimestamp();
				var ret = now - lastElapsedTicks;
				lastElapsedTicks = now;
				return ret;
			}
		}

		/// <summary>
		/// How many times a second the frame rates are measured; -1 measures nothing and hides
		/// GameBase's frame rate display.
		/// </summary>
		public int Frequency = -1;
		/// <summary>
		/// Frames drawn in the last measured period, per second.
		/// </summary>
		public int FPLS { get; private set; }
		/// <summary>
		/// The rate of the slowest single frame of the last measured period.
		/// </summary>
		public int WorstFPS { get; private set; }
		/// <summary>
		/// The lowest FPLS since the simulation time was reset; 0 before the first measure.
		/// </summary>
		public int WorstFPLS { get; private set; }
		int frames;
		long periodStart = Stopwatch.GetTimestamp(), lastFrame = Stopwatch.GetTimestamp(), slowestFrame;

		void MeasureFrame()
		{
			var now = Stopwatch.GetTimestamp();
			frames++;
			slowestFrame = Math.Max(slowestFrame, now - lastFrame);
			lastFrame = now;
			if (now - periodStart >= Stopwatch.Frequency / Math.Max(1, Frequency))
			{
				FPLS = (int)Math.Round(frames * (double)Stopwatch.Frequency / (now - periodStart));
				WorstFPS = (int)(Stopwatch.Frequency / slowestFrame);
				if (WorstFPLS == 0 || FPLS < WorstFPLS)
					WorstFPLS = FPLS;
				frames = 0;
				slowestFrame = 0;
				periodStart = now;
			}
		}

		/// <summary>
		/// Milliseconds the named parts of the last frame took (update and draw), for the frame
		/// rate display.
		/// </summary>
		public sealed class Sample : IDisposable
		{
			static readonly SortedDictionary<string, double> latest = new SortedDictionary<string, double>();
			readonly string name;
			readonly long start = Stopwatch.GetTimestamp();

			public Sample(string name)
			{
				this.name = name;
			}

			public void Dispose()
			{
				latest[name] = (Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency;
			}

			public static string GetAll()
			{
				var all = new StringBuilder();
				foreach (var sample in latest)
					all.Append(" " + sample.Key + ": " + sample.Value.ToString("0.0", CultureInfo.InvariantCulture));
				return all.ToString();
			}
		}
		#endregion

		#region Mouse cursor
		/// <summary>
		/// The custom cursor: it follows the mouse, shown while UseCustomMouseCursor.
		/// </summary>
		public IMouseCursor MouseCursor;
		bool useCustomMouseCursor;
		public bool UseCustomMouseCursor
		{
			get { return useCustomMouseCursor; }
			set
			{
				useCustomMouseCursor = value;
				if (!value)
					IsMouseVisible = true;
			}
		}
		#endregion

		#region Update and draw
		public Color BackgroundColor = Color.Black;

		/// <summary>
		/// Raised at the end of each draw. A handler that throws Rewind stops there; Rewind(true)
		/// also unhooks it.
		/// </summary>
		public event Action<GameTime> DrawEnds;

		public class Rewind : Exception
		{
			public readonly bool Unhook;

			public Rewind(bool unhook)
			{
				Unhook = unhook;
			}
		}

		protected override void Update(GameTime gameTime)
		{
			Time = gameTime;
			if (Simulating)
			{
				SimulationTime += gameTime.ElapsedGameTime.TotalSeconds * SimulationStepsPerSecond;
				Simulated = true;
			}
			if (MouseCursor != null)
			{
				var mouse = Microsoft.Xna.Framework.Input.Mouse.GetState();
				// Positions are taken from the layer's centre, as GameObject.MousePosition does.
				var layer = Sprite.Layers[MouseCursor.Layer];
				MouseCursor.Position = Vector2.Transform(new Vector2(mouse.X, mouse.Y), layer.FromViewport) - .5f * new Vector2(layer.Base.Width, layer.Base.Height) / new Vector2(layer.Viewport.IsometricTranslation.X.X, layer.Viewport.IsometricTranslation.Y.Y);
				MouseCursor.Visible = UseCustomMouseCursor;
				if (UseCustomMouseCursor && IsMouseVisible)
					IsMouseVisible = false;
			}
			using (new Sample("Update"))
				base.Update(gameTime);
		}

		protected override void Draw(GameTime gameTime)
		{
			using (new Sample("Draw"))
			{
				GraphicsDevice.Clear(BackgroundColor);
				base.Draw(gameTime);
				if (DrawEnds != null)
					foreach (Action<GameTime> handler in DrawEnds.GetInvocationList())
						try
						{
							handler(gameTime);
						}
						catch (Rewind rewind)
						{
							if (rewind.Unhook)
								DrawEnds -= handler;
						}
			}
			if (Frequency > -1)
				MeasureFrame();
		}
		#endregion

		#region Helpers
		public static bool EndsWith(string text, string end)
		{
			return text != null && text.EndsWith(end, StringComparison.Ordinal);
		}

		/// <summary>
		/// Turns vector by radians, counter-clockwise in a y-up frame (clockwise on screen).
		/// </summary>
		public static Vector2 Rotate(Vector2 vector, float radians)
		{
			var cos = (float)Math.Cos(radians);
			var sin = (float)Math.Sin(radians);
			return new Vector2(vector.X * cos - vector.Y * sin, vector.X * sin + vector.Y * cos);
		}

		/// <summary>
		/// Content paths use backslashes on every platform, so these split at either separator.
		/// "A\B.lvl" gives "A", "B.lvl" and "B"; a bare file name has the folder "".
		/// </summary>
		public static string PathGetDirectoryName(string path)
		{
			var i = path.LastIndexOfAny(new[] { '\\', '/' });
			return i < 0 ? "" : path.Substring(0, i);
		}

		public static string PathGetFileName(string path)
		{
			return path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
		}

		public static string PathGetFileNameWithoutExtension(string path)
		{
			var name = PathGetFileName(path);
			return name.LastIndexOf('.') < 0 ? name : name.Substring(0, name.LastIndexOf('.'));
		}
		#endregion
	}
}
