/*
 * Binds a text-bearing control to a particle emitter and configures it from a definition string.
 * The constructor tracks the emitter's particles, disposes the control once the emitter and all
 * its particles are gone, and then calls Parse. Parse resolves the text after the last '|' from
 * content files or the localization sheet and hands it to SetText. It then applies each earlier
 * 'Member:value' segment by reflection to this control or to Host, falling back to a GUIFunction
 * type of that name. SetText translates the text, refreshes the cached format arguments through
 * CheckArguments and writes the formatted result to Host.Text through SetArguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using StringT = System.String;

namespace Game
{
	public abstract partial class GameBase: Game
	{
#region Class XControl

		public partial class XControl: Control
		{
			/// <summary>
			/// Font and TextScale keep local copies that their setters compare against before
			/// forwarding to Host.
			/// </summary>
			private SpriteFontWrapper _font = null;

			private Vector2 _textScale = Vector2.One;

			/// <summary>
			/// Flattened snapshot of the values last produced from Arguments; CheckArguments
			/// compares against it and SetArguments formats from it.
			/// </summary>
			private readonly LinkedList<object> arguments = new LinkedList<object>();
			/// <summary>
			/// _text is the raw value SetText compares against; _translatedText is the format
			/// string SetArguments uses.
			/// </summary>
			private string _text;
			private string _translatedText;

			/// <summary>
			/// One node per live particle of Host; once Host has been disposed, the control
			/// disposes itself when this list is empty.
			/// </summary>
			private readonly LinkedList<InteractionInfo> Hosts = new LinkedList<InteractionInfo>();

			/// <summary>
			/// With a null host nothing is tracked and Parse is not called, so the control stays
			/// unconfigured.
			/// </summary>
			public XControl(Particle.Emitter host, string definition): base(null, null)
			{
				if(host != null)
				{
					Host = host;
					// Captured by both handlers so disposal happens in either order: the last
					// particle ending after the emitter, or the emitter ending after its last
					// particle.
					bool hostDisposed = false;
					Action<Particle> SetHost = (hostParticle) =>
					{
						// Each particle keeps its own list node, so its Disposed handler removes
						// exactly that entry.
						LinkedList<InteractionInfo>.LinkedListNode<InteractionInfo> node = Hosts.AddLast(new InteractionInfo(hostParticle));
						hostParticle.Disposed += (sender, e) =>
						{
							Hosts.Remove(node);
							if(hostDisposed && Hosts.Count == 0) Dispose();
						};
					};
					// Existing particles are registered first, and ParticleCreated covers those
					// spawned later.
					foreach(Particle hostParticle in host.Particles)
					{
						SetHost(hostParticle);
					}
					host.ParticleCreated += SetHost;

					Layer = host.Layer;
					Position = host.Position;

					host.Disposed += (sender, e) =>
					{
						hostDisposed = true;
						if(Hosts.Count == 0) Dispose();
					};
					// Parse runs last, once Host and particle tracking are in place, because its
					// settings may target Host.
					Parse(definition);
				}
			}

			/// <summary>
			/// Example: 'SoundEffectPush:Sounds\Click|Menu\Help' takes the text from Help.txt and
			/// assigns the loaded sound to SoundEffectPush. A definition without '|' is all file
			/// part, and a blank file part gives empty text.
			/// </summary>
			public void Parse(string definition)
			{
				// Only the last '|' splits, so settings may be many while the file part cannot
				// contain '|'.
				int separa = definition.LastIndexOf('|');
				string desc = separa == -1? "": definition.Substring(0, separa);

				string file = definition.Substring(separa + 1);
				bool translateText = false;
				if(!string.IsNullOrEmpty(file.Trim()))
				{
					try
					{
						if(!Game.EndsWith(file, ".txt")) file += ".txt";
						byte[] bytefile = null;
						// Without the sheet, up to five content paths are tried, stopping at the
						// first non-null load: ..\ plus language plus file, language plus file,
						// file alone, file beside the current level, and ..\ plus file when it is
						// not already under the content root. A throwing load ends the chain with
						// bytefile null.
						if(!Localization.FromSheet)
						{
							// A leading ..\ is stripped before the language is prepended with no
							// separator, so ..\Menu\Help.txt with language L becomes L followed by
							// Menu\Help.txt.
							string loc = ((GameBase)Game.Instance).Language + (file.StartsWith("..\\")? file.Substring("..\\".Length): file);
							try
							{
								bytefile = Game.Instance.ContentLoad<byte[]>("..\\" + loc);
								if(bytefile == null)
								{
									bytefile = Game.Instance.ContentLoad<byte[]>(loc);
									if(bytefile == null)
									{
										bytefile = Game.Instance.ContentLoad<byte[]>(file);
										if(bytefile == null)
										{
											bytefile = Game.Instance.ContentLoad<byte[]>(Game.PathGetDirectoryName(((GameBase)Game.Instance).level) + '\\' + file);
											if(bytefile == null && !file.StartsWith(Game.Instance.Content.RootDirectory + '\\'))
											{
												file = "..\\" + file;
												bytefile = Game.Instance.ContentLoad<byte[]>(file);
											}
										}
									}
								}
							}
							catch
							{
							}
						}
						else
						{
							// With the sheet, the key is 'FileContent:' plus the path without ..\
							// and .txt. A Translate result equal to the key counts as no entry,
							// and the key is retried with the level's directory prefixed.
							if(file.StartsWith("..\\"))
							{
								file = file.Substring("..\\".Length);
							}
							if(Game.EndsWith(file, ".txt"))
							{
								file = file.Substring(0, file.Length - ".txt".Length);
							}

							string text = "FileContent:" + file;
							string translatedText = Localization.Translate(text);
							if(translatedText == text)
							{
								text = System.IO.Path.GetDirectoryName(((GameBase)Game.Instance).level);
								if(text.StartsWith("..\\"))
								{
									text = text.Substring("..\\".Length);
								}
								text = "FileContent:" + text + '\\' + file;
								translatedText = Localization.Translate(text);
							}
							if(translatedText != text)
							{
								// A found entry is encoded to UTF-8 so it goes through the same
								// decoding as a loaded file.
								bytefile = Encoding.UTF8.GetBytes(translatedText);
							}
						}

						// If nothing was found, the bare file name without directory or .txt
						// becomes the text and is marked for translation; for example,
						// Menu\Help.txt becomes Help, which SetText passes through
						// Localization.Translate.
						if(bytefile == null)
						{
							try
							{
								file = file.Substring(file.LastIndexOf('\\') + 1);
								if(Game.EndsWith(file, ".txt"))
								{
									file = file.Substring(0, file.Length - ".txt".Length);
								}
								translateText = true;
								bytefile = Encoding.UTF8.GetBytes(file);
							}
							catch
							{
							}
						}

						file = "";
						if(bytefile != null)
						{
							file = System.Text.Encoding.UTF8.GetString(bytefile, 0, bytefile.Length);
							// Content starting with 'FileContent:' keeps the remainder only in
							// sheet mode and when it does not end in a backslash; otherwise the
							// text is empty.
							if(file.StartsWith("FileContent:"))
							{
								file = Localization.FromSheet && !Game.EndsWith(file, "\\")? file.Substring("FileContent:".Length): "";
							}
						}
					}
					catch
					{
					}
				}
				else file = "";
				// Text is set before settings are applied, so a 'Text:' segment overrides it.
				SetText(file, translateText);

				foreach(string s in desc.Split(new Char[] {'|'}))
				{
					if(!string.IsNullOrEmpty(s))
					{
						// A segment without ':' is a bare member name with an empty setting.
						int sep = s.IndexOf(':');
						string member = (sep != -1? s.Substring(0, sep): s).Trim();
						string setting = sep != -1? s.Substring(sep + 1): "";
						MemberInfo property = null;
						// This control is searched before Host. On the control, only members
						// declared by XControl count, so inherited members are looked up on Host.
						Object[] targets = new object[] {this, Host};
						foreach(Object target in targets)
						{
							BindingFlags binding = BindingFlags.Instance | BindingFlags.Public;
							if(target == this) binding |= BindingFlags.DeclaredOnly;
							// A field takes precedence over a property of the same name.
							property = ((MemberInfo)target.GetType().GetField(member, binding) ?? target.GetType().GetProperty(member, binding));
							if(property != null)
							{
								// Read-only and write-only properties are passed over, and the
								// search moves to the next target.
								if(property is FieldInfo || ((PropertyInfo)property).CanRead && ((PropertyInfo)property).CanWrite)
								{
									Type type = property is FieldInfo? ((FieldInfo)property).FieldType: ((PropertyInfo)property).PropertyType;
									Object value = null;
									// Enums are parsed by name, Rectangle from 'x,y,w,h', and
									// other types through Convert.ChangeType with invariant
									// culture. If that fails, the setting is loaded as content of
									// that type, such as a SoundEffect asset path.
									if(type.IsSubclassOf(typeof(Enum)))
									{
										try
										{
											value = Enum.Parse(type, setting);
										}
										catch
										{
										}
									}
									else
									if(type == typeof(Rectangle))
									{
										try
										{
											string[] values = setting.Split(',');
											// Fewer than four numbers or a non-integer leaves
											// value null.
											value = new Rectangle(int.Parse(values[0]), int.Parse(values[1]), int.Parse(values[2]), int.Parse(values[3]));
										}
										catch
										{
										}
									}
									else
									{
										try
										{
											value = Convert.ChangeType(setting, type, System.Globalization.CultureInfo.InvariantCulture);
										}
										catch
										{
										}
										if(value == null)
										{
											try
											{
												value = base.Game.ContentLoad(setting, type);
											}
											catch
											{
											}
										}
									}
									// An unconvertible value ends the search without trying Host
									// or a GUIFunction, because property stays non-null.
									if(value == null)
									{
										break;
									}
									else
									{
										// Assignment errors are swallowed, and the member still
										// counts as found.
										try
										{
											if(property is FieldInfo)
											{
												((FieldInfo)property).SetValue(target, value);
											}
											else
											{
												((PropertyInfo)property).SetValue(target, value, null);
											}
										}
										catch
										{
										}
									}
									break;
								}
							}
							// Reached only when the member is absent or not read-write here. If
							// both targets end this way, the GUIFunction lookup below runs.
							property = null;
						}
						if(property == null)
						{
							// Filled once for all controls; an assembly that fails to load stays
							// null and is skipped.
							if(assemblies == null)
							{
								assemblies = new Assembly[2];
								try
								{
									assemblies[0] = Assembly.Load("GameObjects");
								}
								catch
								{
								}
								try
								{
									assemblies[1] = Assembly.GetExecutingAssembly();
								}
								catch
								{
								}
							}

							foreach(Assembly assembly in assemblies)
							{
								GUIFunction function = null;
								if(assembly != null)
								{
									foreach(Type type in assembly.GetTypes())
									{
										// The first type, in assembly order, that implements
										// GUIFunction and is named exactly like the member
										// receives OnControlCreated with this control and the
										// setting. A type without a usable parameterless
										// constructor is passed over.
										if(Array.AsReadOnly(type.GetInterfaces()).Contains(typeof(GUIFunction)) && type.Name == member)
										{
											try
											{
												function = (GUIFunction)type.GetConstructor(Type.EmptyTypes).Invoke(null);
											}
											catch
											{
											}
											if(function != null)
											{
												function.OnControlCreated(this, setting);
												break;
											}
										}
									}
								}
								if(function != null)
								{
									break;
								}
							}
						}
					}
				}
			}

			/// <summary>
			/// Parameterless delegates are invoked for their current value, nulls become empty
			/// strings, and object[] results are spread into separate entries. The first pass
			/// compares these values with the cache in order. On the first mismatch it clears the
			/// cache, and a second pass invokes the delegates again, appends every value and
			/// returns true. If every produced value matches, it returns false and changes nothing.
			/// </summary>
			private bool CheckArguments()
			{
				bool rebuild = false;
				do
				{
					if(Arguments != null)
					{
						LinkedList<object>.LinkedListNode<object> argNode = arguments.First;
						bool hasArgs = false;
						foreach(object arg in Arguments)
						{
							// hasArgs is set only on the comparing pass, so after a rebuild pass
							// it is false and the check below returns true.
							if(!rebuild) hasArgs = true;
							object value = arg;
							if(value is Delegate && ((Delegate)value).Method.GetParameters().Length == 0)
							{
								try
								{
									value = ((Delegate)value).Method.Invoke(((Delegate)value).Target, null);
								}
								catch
								{
								}
							}
							if(value == null)
							{
								value = "";
							}
							foreach(object a in value is object[]? (object[])value: new object[] {value})
							{
								if(rebuild)
								{
									arguments.AddLast(a);
								}
								else
								{
									if(argNode == null || !argNode.Value.Equals(a))
									{
										rebuild = true;
										value = null;
										break;
									}
									else argNode = argNode.Next;
								}
							}
							if(value == null)
								break;
						}
						// An empty Arguments with a non-empty cache forces a rebuild that leaves
						// the cache empty.
						if(!hasArgs)
						{
							if(rebuild)
							{
								return true;
							}
							else
							if(arguments.Count > 0) rebuild = true;
						}
					}
					else if(arguments.Count > 0) rebuild = true;
					if(rebuild) arguments.Clear();
				}
				while(rebuild);
				return false;
			}

			/// <summary>
			/// The cached values fill the placeholders of _translatedText, and the result goes to
			/// Host.Text. If formatting throws, for example because a placeholder index exceeds the
			/// argument count, the unformatted translated text is used.
			/// </summary>
			private void SetArguments()
			{
				string text = null;
				try
				{
					object[] argArray = new object[arguments.Count];
					int pos = 0;
					foreach(object a in arguments)
					{
						argArray[pos++] = a;
					}
					text = string.Format(_translatedText, argArray);
				}
				catch
				{
					text = _translatedText;
				}
				if(Host != null)
				{
					Host.Text = text;
				}
			}

			public SpriteFontWrapper Font
			{
				get
				{
					return _font;
				}
				set
				{
					// Forwards only on change, and only when Host exists.
					if(Font != value)
					{
						_font = value;
						if(Host != null)
							Host.Font = value;

					}
				}
			}

			public Vector2 TextScale
			{
				get
				{
					return _textScale;
				}
				set
				{
					if(TextScale != value)
					{
						_textScale = value;
						if(Host != null) Host.TextScale = value * Vector2.One;
					}
				}
			}

			public string Text
			{
				get
				{
					return _text;
				}
				set
				{
					SetText(value, true);
				}
			}

			private void SetText(string value, bool translate)
			{
				// Compares the raw text, so assigning the same text again neither retranslates nor
				// reformats, even if Arguments has changed since.
				if(Text != value)
				{
					_text = value;
					if(translate)
					{
						_translatedText = Localization.Translate(value);
					}
					else
					{
						_translatedText = value;
					}
					CheckArguments();
					SetArguments();
				}
			}

			/// <summary>
			/// May hold plain values, object arrays or parameterless delegates; it is read only
			/// when the text changes.
			/// </summary>
			public IEnumerable<object> Arguments;
			/// <summary>
			/// Public fields declared on XControl, so Parse can set each one from a definition
			/// segment; the SoundEffect fields are loaded as content.
			/// </summary>
			public string Over;
			public string Pushed;
			public SoundEffect SoundEffectOver;
			public SoundEffect SoundEffectUnover;
			public SoundEffect SoundEffectPush;
			public SoundEffect SoundEffectUnpush;
			public SoundEffect SoundEffectAction;
			public readonly Particle.Emitter Host;

			private static Assembly[] assemblies = null;

			/// <summary>
			/// Maps p back from viewport space into the layer, centres it on the viewport and
			/// scales it by the larger of the layer base's width and height ratios to the viewport.
			/// The clip rectangle is read as centred on X and Y, so (0,0,200,100) accepts -100 to
			/// 100 across and -50 to 50 down, edges included. An empty rectangle accepts every
			/// point.
			/// </summary>
			private static bool ClipRectangleContains(Particle host, Vector2 p)
			{
				if(host.ClipRectangle == Rectangle.Empty)
				{
					return true;
				}
				p = Vector2.Transform(p, Matrix.Invert(Sprite.Layers[host.Layer].FromViewport));
				p -= 0.5f * new Vector2(host.GraphicsDevice.Viewport.Width, host.GraphicsDevice.Viewport.Height);
				p *= Math.Max(Sprite.Layers[host.Layer].Base.Width * Sprite.Layers[host.Layer].Base.Scale.X / host.GraphicsDevice.Viewport.Width, Sprite.Layers[host.Layer].Base.Height * Sprite.Layers[host.Layer].Base.Scale.Y / host.GraphicsDevice.Viewport.Height);
				Vector2[] corner = {new Vector2(host.ClipRectangle.X - 0.5f * host.ClipRectangle.Width, host.ClipRectangle.Y - 0.5f * host.ClipRectangle.Height), new Vector2(host.ClipRectangle.X + 0.5f * host.ClipRectangle.Width, host.ClipRectangle.Y + 0.5f * host.ClipRectangle.Height)};
				return p.X >= corner[0].X && p.Y >= corner[0].Y && p.X <= corner[1].X && p.Y <= corner[1].Y;
			}

			/// <summary>
			/// Static, so one value is shared by every XControl.
			/// </summary>
			private static XControl pushed;

			private Action<XControl> onPush;
			/// <summary>
			/// Subscriptions are forwarded to the private onPush delegate.
			/// </summary>
			public event Action<XControl> Push
			{
				add
				{
					onPush += value;
				}
				remove
				{
					onPush -= value;
				}
			}
			static Action<GameTime> clearPushed;
		}
#endregion
	}
}
