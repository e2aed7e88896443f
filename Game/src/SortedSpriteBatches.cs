/*
 * Wraps a sprite batch object and layers two kinds of attachments on it: particle emitters and a
 * sound, both chosen by the current animation name. The base wrapper creates one interned batch in
 * its constructor and forwards almost every property and call to it. Each subclass overrides the
 * virtual members so that setting a property also updates its attachments. SetAnimation, Draw and
 * visibility changes re-check the animation key and rebuild the attachments when the key changes.
 * Static state is shared by all instances: the emitter-name table, the list of playing sounds, a
 * fade-out list and a per-frame duplicate list, and the game's DrawEnds event clears or drains the
 * last two.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework.Graphics;

namespace Game
{
	/// <summary>
	/// Holds one interned batch and forwards its members to it; the virtual members are the hooks
	/// the subclasses override to add their own behaviour.
	/// </summary>
	public abstract class InterningSortedSpriteBatch : Microsoft.Xna.Framework.IUpdateable, IDisposable
	{
		#region IUpdateable
		/// <summary>
		/// This flag is stored here and never passed to the interned batch, unlike most other
		/// members.
		/// </summary>
		public bool UpdateOrderChangePending { get { return _updateOrderChangePending; } set { _updateOrderChangePending = value; } }
		public Sprite.SpriteBlendState Blending { get { return internedSortedSpriteBatch.Blending; } }
		public bool Enabled { get { return internedSortedSpriteBatch.Enabled; } set { internedSortedSpriteBatch.Enabled = value; } }
		private bool _updateOrderChangePending;
		/// <summary>
		/// The add and remove accessors are empty, so handlers attached to either event are thrown
		/// away and never run.
		/// </summary>
		public new event EventHandler<EventArgs> EnabledChanged { add { } remove { } }
		public new event EventHandler<EventArgs> UpdateOrderChanged { add { } remove { } }
		public virtual void Update(Microsoft.Xna.Framework.GameTime gameTime)
		{
		}
		#endregion
		readonly InternedSortedSpriteBatch internedSortedSpriteBatch;
		public InterningSortedSpriteBatch(string name, string contentFolder)
		{
			// A null name falls back to the runtime type name, so a subclass named Door gets
			// "Door"; the wrapper passes itself to the factory.
			internedSortedSpriteBatch = InternedSortedSpriteBatch.CreateInstance(name ?? GetType().Name, contentFolder, this);
		}
		public virtual string Animation { get { return internedSortedSpriteBatch.Animation; } }
		public string ContentFolder { get { return internedSortedSpriteBatch.ContentFolder; } }
		public Microsoft.Xna.Framework.Game Game { get { return internedSortedSpriteBatch.Game; } }
		public Microsoft.Xna.Framework.Graphics.GraphicsDevice GraphicsDevice { get { return internedSortedSpriteBatch.GraphicsDevice; } }
		public virtual float Width { get { return internedSortedSpriteBatch.Width; } }
		public virtual float Height { get { return internedSortedSpriteBatch.Height; } }
		public string Name { get { return internedSortedSpriteBatch.Name; } }
		public virtual Microsoft.Xna.Framework.Color Color { get { return internedSortedSpriteBatch.Color; } set { internedSortedSpriteBatch.Color = value; } }
		public SpriteFontWrapper Font { get { return internedSortedSpriteBatch.Font; } set { internedSortedSpriteBatch.Font = value; } }
		public virtual int Layer { get { return internedSortedSpriteBatch.Layer; } set { internedSortedSpriteBatch.Layer = value; } }
		public virtual string Text { get { return internedSortedSpriteBatch.Text; } set { internedSortedSpriteBatch.Text = value; } }
		public virtual Microsoft.Xna.Framework.Vector2 TextScale { get { return internedSortedSpriteBatch.TextScale; } set { internedSortedSpriteBatch.TextScale = value; } }
		public virtual Sprite.HorizontalAlignment TextHorizontalAlign { get { return internedSortedSpriteBatch.TextHorizontalAlign; } set { internedSortedSpriteBatch.TextHorizontalAlign = value; } }
		public virtual Sprite.VerticalAlignment TextVerticalAlign { get { return internedSortedSpriteBatch.TextVerticalAlign; } set { internedSortedSpriteBatch.TextVerticalAlign = value; } }
		public virtual float TextLineSpacing { get { return internedSortedSpriteBatch.TextLineSpacing; } set { internedSortedSpriteBatch.TextLineSpacing = value; } }
		public virtual Microsoft.Xna.Framework.Rectangle TextBordersLeftTopRightBottom { get { return internedSortedSpriteBatch.TextBordersLeftTopRightBottom; } set { internedSortedSpriteBatch.TextBordersLeftTopRightBottom = value; } }
		public virtual bool TextWordWrap { get { return internedSortedSpriteBatch.TextWordWrap; } set { internedSortedSpriteBatch.TextWordWrap = value; } }
		public virtual float Rotation { get { return internedSortedSpriteBatch.Rotation; } set { internedSortedSpriteBatch.Rotation = value; } }
		public virtual Microsoft.Xna.Framework.Vector2 Scale { get { return internedSortedSpriteBatch.Scale; } set { internedSortedSpriteBatch.Scale = value; } }
		public virtual Microsoft.Xna.Framework.Rectangle ClipRectangle { get { return internedSortedSpriteBatch.ClipRectangle; } set { internedSortedSpriteBatch.ClipRectangle = value; } }
		/// <summary>
		/// Writes only when the value differs, so setting the same order again leaves the interned
		/// batch untouched.
		/// </summary>
		public virtual int UpdateOrder { get { return internedSortedSpriteBatch.UpdateOrder; } set { if(internedSortedSpriteBatch.UpdateOrder != value) internedSortedSpriteBatch.UpdateOrder = value; } }
		public bool Visible { get { return internedSortedSpriteBatch.Visible; } set { internedSortedSpriteBatch.Visible = value; } }
		public Sprite.TilingHorizontalValue TilingHorizontal { get { return internedSortedSpriteBatch.TilingHorizontal; } set { internedSortedSpriteBatch.TilingHorizontal = value; } }
		public Sprite.TilingVerticalValue TilingVertical { get { return internedSortedSpriteBatch.TilingVertical; } set { internedSortedSpriteBatch.TilingVertical = value; } }
		/// <summary>
		/// These four members go through the interned batch's _InvokeBase members rather than its
		/// plain properties.
		/// </summary>
		public virtual float AnimationSpeed { get { return internedSortedSpriteBatch._InvokeBaseAnimationSpeed; } set { internedSortedSpriteBatch._InvokeBaseAnimationSpeed = value; } }
		public virtual Microsoft.Xna.Framework.Vector2 Position { get { return internedSortedSpriteBatch._InvokeBasePosition; } set { internedSortedSpriteBatch._InvokeBasePosition = value; } }
		public virtual Microsoft.Xna.Framework.Vector2 SortPosition { get { return internedSortedSpriteBatch._InvokeBaseSortPosition; } }
		public bool Contains(Microsoft.Xna.Framework.Vector2 p) { return internedSortedSpriteBatch._InvokeBaseContains(p); }
		public event EventHandler<EventArgs> Disposed;
		/// <summary>
		/// One shared instance is reused for every Disposed notification.
		/// </summary>
		static readonly System.EventArgs EmptyEventArgs = new EventArgs();
		/// <summary>
		/// The public Dispose only forwards to the interned batch; the Dispose(bool) overload below
		/// is reached through _InvokeDispose.
		/// </summary>
		public virtual void Dispose()
		{
			internedSortedSpriteBatch.Dispose();
		}
		protected virtual void Dispose(bool disposing)
		{
			internedSortedSpriteBatch._InvokeBaseDispose(disposing);
			// Disposed fires after the interned dispose step, and only when someone has
			// subscribed.
			if (Disposed != null) Disposed(this, EmptyEventArgs);
		}
		/// <summary>
		/// Public entry point that runs the protected, possibly overridden, Dispose(bool).
		/// </summary>
		public void _InvokeDispose(bool disposing) { Dispose(disposing); }
		public virtual void Draw(Microsoft.Xna.Framework.GameTime gameTime)
		{
			internedSortedSpriteBatch._InvokeBaseDraw(gameTime);
		}
		protected virtual void OnVisibleChanged(object sender, EventArgs args)
		{
			internedSortedSpriteBatch._InvokeBaseOnVisibleChanged(sender, args);
		}
		/// <summary>
		/// Public entry point that runs the protected, possibly overridden, OnVisibleChanged.
		/// </summary>
		public void _InvokeOnVisibleChanged(object sender, System.EventArgs args) { OnVisibleChanged(sender, args); }
		public virtual bool SetAnimation(string name, float lengthInSeconds, float start, float end, bool loop)
		{
			return internedSortedSpriteBatch._InvokeBaseSetAnimation(name, lengthInSeconds, start, end, loop);
		}
	}

	/// <summary>
	/// Keeps a set of Particle.Emitter instances chosen by the current animation key and copies the
	/// batch's speed, layer, position, clip, color and scale onto them. Emitters replaced outside
	/// Draw wait in a pool so a later rebuild can reuse them by name.
	/// </summary>
	public abstract class AttachedDecorativeTilesAnchoringSortedSpriteBatch : InterningSortedSpriteBatch
	{
		#region Uses
		/// <summary>
		/// Emitters currently attached for attachedDecorativeTileKey.
		/// </summary>
		private readonly List<Particle.Emitter> attachedDecorativeTileInstances = new List<Particle.Emitter>();
		/// <summary>
		/// Pool of retired emitters; rebuilds reuse them by name, and the next Draw or Dispose
		/// disposes any that are left.
		/// </summary>
		private readonly LinkedList<Particle.Emitter> disposes = new LinkedList<Particle.Emitter>();
		/// <summary>
		/// Key the current emitters were built for; null until the first check.
		/// </summary>
		private string attachedDecorativeTileKey;
		/// <summary>
		/// Maps an animation key to whitespace-separated emitter names, since Split() with no
		/// arguments splits on whitespace; while it is null no emitters are created.
		/// </summary>
		public static Dictionary<string, string> AttachedDecorativeTiles;
		public AttachedDecorativeTilesAnchoringSortedSpriteBatch(string name, string contentFolder)
			: base(name, contentFolder)
		{
			CheckCreateAttachedDecorativeTiles();
		}
		/// <summary>
		/// True only while Draw runs, so emitters replaced during a draw are disposed at once
		/// instead of pooled.
		/// </summary>
		private bool draw;
		/// <summary>
		/// While set, every check rebuilds the emitters even if the key is unchanged, for all
		/// instances; nothing here resets it.
		/// </summary>
		public static bool ForceRefresh;

		public override float AnimationSpeed
		{
			get
			{
				return base.AnimationSpeed;
			}
			set
			{
				base.AnimationSpeed = value;
				// Reads back through the getter, so emitters get whatever value an override
				// reports.
				foreach (var emitter in attachedDecorativeTileInstances) emitter.AnimationSpeed = AnimationSpeed;
			}
		}
		public override Microsoft.Xna.Framework.Rectangle ClipRectangle
		{
			get
			{
				return base.ClipRectangle;
			}

			set
			{
				if (base.ClipRectangle == value) return;
				base.ClipRectangle = value;
				// Only emitters whose particle system uses the parent clip rectangle follow it.
				foreach (var emitter in attachedDecorativeTileInstances) if (emitter.ParticleSystem.UsesParentClipRectangle) emitter.ClipRectangle = base.ClipRectangle;
			}
		}
		public override Microsoft.Xna.Framework.Color Color
		{
			get
			{
				return base.Color;
			}

			set
			{
				base.Color = value;
				// Unlike the other setters there is no equality check, so every assignment is
				// passed on to the emitters.
				foreach (var emitter in attachedDecorativeTileInstances) if (emitter.ParticleSystem.UsesParentColor) emitter.Color = base.Color;
			}
		}
		public override Microsoft.Xna.Framework.Vector2 Position
		{
			get
			{
				return base.Position;
			}

			set
			{
				if (base.Position == value) return;
				base.Position = value;
				foreach (var emitter in attachedDecorativeTileInstances) emitter.Position = Position;
			}
		}
		public override int Layer
		{
			get
			{
				return base.Layer;
			}

			set
			{
				// Compares against the virtual Layer getter rather than base.Layer.
				if (Layer == value) return;
				base.Layer = value;
				foreach (var emitter in attachedDecorativeTileInstances) emitter.Layer = Layer;
			}
		}
		public override Microsoft.Xna.Framework.Vector2 Scale
		{
			get
			{
				return base.Scale;
			}

			set
			{
				// Emitters get the new value before the base is updated, and only when it differs
				// from the old scale.
				if (base.Scale != value) foreach (var emitter in attachedDecorativeTileInstances) if (emitter.ParticleSystem.UsesParentScale) emitter.Scale = value;
				base.Scale = value;
			}
		}
		#endregion
		#region API
		public override void Dispose()
		{
			// Pooled emitters are disposed first, then the active ones, and both lists are emptied
			// before the interned batch is disposed.
			foreach (var emitter in disposes) emitter.Dispose();
			disposes.Clear();
			foreach (var emitter in attachedDecorativeTileInstances) emitter.Dispose();
			attachedDecorativeTileInstances.Clear();
			base.Dispose();
		}
		protected override void OnVisibleChanged(object sender, EventArgs args)
		{
			base.OnVisibleChanged(sender, args);
			// Emitters follow the batch's new visibility.
			foreach (var emitter in attachedDecorativeTileInstances) emitter.Visible = Visible;
		}
		public override bool SetAnimation(string name, float lengthInSeconds, float start, float end, bool loop)
		{
			var r = base.SetAnimation(name, lengthInSeconds, start, end, loop);
			// A new animation may change the key and so the set of emitters.
			CheckCreateAttachedDecorativeTiles();
			return r;
		}
		public override void Draw(Microsoft.Xna.Framework.GameTime gameTime)
		{
			draw = true;
			// Pooled emitters left over since the last draw are disposed now, so reuse only
			// happens between one Draw and the next.
			foreach (var emitter in disposes) emitter.Dispose();
			disposes.Clear();
			base.Draw(gameTime);
			// Checked after drawing, since the animation may have moved on during the draw.
			CheckCreateAttachedDecorativeTiles();
			draw = false;
		}
		#endregion
		#region Details
		/// <summary>
		/// Builds the key from Animation, or from Name when that is empty, with any _Idle suffix
		/// removed. If the key changed or ForceRefresh is set, it retires the current emitters,
		/// then creates or reuses one emitter per name listed for the key.
		/// </summary>
		private void CheckCreateAttachedDecorativeTiles()
		{
			var animationOrName = Animation;
			if (string.IsNullOrEmpty(animationOrName)) animationOrName = Name;
			// For example "Walk_Idle" becomes "Walk", so idle and moving states share one set of
			// emitters.
			if (global::Game.Game.EndsWith(animationOrName, "_Idle")) animationOrName = animationOrName.Substring(0, animationOrName.Length - "_Idle".Length);
			if (animationOrName != attachedDecorativeTileKey || ForceRefresh)
			{
				foreach (var emitter in attachedDecorativeTileInstances)
				{
					// Disposes at once when inside Draw, when the batch is hidden, or when the
					// game is not simulating and the emitter uses game time; otherwise the emitter
					// goes to the pool.
					if (draw || !Visible || (!global::Game.Game.Instance.Simulating && emitter != null && emitter.ParticleSystem.UsesGameTime)) emitter.Dispose();
					else disposes.AddLast(emitter);
				}
				attachedDecorativeTileInstances.Clear();
				attachedDecorativeTileKey = animationOrName;
				{
					string attachedDecorativeTilesName = null;
					// Creates nothing while hidden, when the table is null, or when the key has no
					// entry; the key is recorded anyway, so the same key is not checked again
					// until it changes or ForceRefresh is set.
					if (Visible && attachedDecorativeTileInstances.Count == 0 && AttachedDecorativeTiles != null && AttachedDecorativeTiles.TryGetValue(animationOrName, out attachedDecorativeTilesName)) {
						foreach (var name in attachedDecorativeTilesName.Split())
						{
							Particle.Emitter emitter = null;
							// Takes the first pooled emitter with a matching name and removes it
							// from the pool so it cannot be disposed later.
							for (var emitterNode = disposes.First; emitterNode != null; emitterNode = emitterNode.Next) if (emitterNode.Value != null && emitterNode.Value.Name == name) { emitter = emitterNode.Value; disposes.Remove(emitterNode); break; }
							// With no emitter to reuse, a new one is created with this batch
							// passed in.
							if (emitter == null) emitter = new Particle.Emitter(name, "", this);
							emitter.AnimationSpeed = AnimationSpeed;
							emitter.Layer = Layer;
							emitter.Position = Position;
							if (emitter.ParticleSystem.UsesParentClipRectangle) emitter.ClipRectangle = ClipRectangle;
							if (emitter.ParticleSystem.UsesParentColor) emitter.Color = Color;
							if (emitter.ParticleSystem.UsesParentScale) emitter.Scale = Scale;
							attachedDecorativeTileInstances.Add(emitter);
						}
						attachedDecorativeTileKey = animationOrName;
					}
				}
			}
		}
		#endregion
		static AttachedDecorativeTilesAnchoringSortedSpriteBatch()
		{
		}
	}

	/// <summary>
	/// Adds one sound per animation key, picked at random from the matching wav files, and created
	/// paused so a later Draw can resume it. All instances share the list of playing sounds and the
	/// global Sounds pause and volume; a detached sound fades out over frames.
	/// </summary>
	public class AudibleSortedSpriteBatch : AttachedDecorativeTilesAnchoringSortedSpriteBatch
	{
		#region Uses
		/// <summary>
		/// Each entry holds the instance, its path and a one-element flag saying it follows game
		/// time; the flag is an array so it can change in place inside the immutable KeyValuePair.
		/// </summary>
		private static readonly LinkedList<KeyValuePair<Microsoft.Xna.Framework.Audio.SoundEffectInstance, KeyValuePair<string, bool[]>>> currentSounds = new LinkedList<KeyValuePair<Microsoft.Xna.Framework.Audio.SoundEffectInstance, KeyValuePair<string, bool[]>>>();
		private string attachedSoundKey;
		private LinkedList<KeyValuePair<Microsoft.Xna.Framework.Audio.SoundEffectInstance, KeyValuePair<string, bool[]>>>.LinkedListNode<KeyValuePair<Microsoft.Xna.Framework.Audio.SoundEffectInstance, KeyValuePair<string, bool[]>>> attachedSound;
		/// <summary>
		/// Detached instances that are fading out; the DrawEnds handler drains them.
		/// </summary>
		private static readonly List<Microsoft.Xna.Framework.Audio.SoundEffectInstance> dispose = new List<Microsoft.Xna.Framework.Audio.SoundEffectInstance>();
		/// <summary>
		/// Paths started during the current frame; the DrawEnds handler clears the list.
		/// </summary>
		private static readonly List<string> sameFrameDuplicateProxies = new List<string>();
		private static readonly Random Random = new Random();
		private bool firstDraw = true;
		/// <summary>
		/// Set when a paused sound was just created, so the next Draw decides whether to resume it.
		/// </summary>
		private bool soundCreated;
		public AudibleSortedSpriteBatch(string name, string contentFolder)
			: base(name, contentFolder)
		{
			CheckCreateAttachedSound();
		}
		#endregion

		#region API
		public override void Dispose()
		{
			DisposeAttachedSound();
			base.Dispose();
		}
		protected override void OnVisibleChanged(object sender, EventArgs args)
		{
			base.OnVisibleChanged(sender, args);
			// Hiding detaches the sound; showing it again can create a new one.
			if (Visible) CheckCreateAttachedSound();
			else DisposeAttachedSound();
		}
		public override bool SetAnimation(string name, float lengthInSeconds, float start, float end, bool loop)
		{
			var r = base.SetAnimation(name, lengthInSeconds, start, end, loop);
			CheckCreateAttachedSound();
			return r;
		}
		public override void Draw(Microsoft.Xna.Framework.GameTime gameTime)
		{
			base.Draw(gameTime);
			if (firstDraw)
			{
				firstDraw = false;
				// Any batch that is not a Particle counts as following game time.
				var usesGameTime = !(this is Particle) || (this as Particle).UsesGameTime;
				if (attachedSound != null && attachedSound.Value.Value.Value[0] != usesGameTime)
				{
					attachedSound.Value.Value.Value[0] = usesGameTime;
					// A sound that stops following game time no longer obeys the global pause, so
					// it resumes if paused.
					if (!usesGameTime && attachedSound.Value.Key.State == Microsoft.Xna.Framework.Audio.SoundState.Paused) attachedSound.Value.Key.Resume();
				}
			}
			if (soundCreated)
			{
				soundCreated = false;
				// Resumes a sound that ignores game time, or any sound while the global pause is
				// off.
				if (attachedSound != null && attachedSound.Value.Key.State == Microsoft.Xna.Framework.Audio.SoundState.Paused && (!attachedSound.Value.Value.Value[0] || !Sounds.Pause)) attachedSound.Value.Key.Resume();
				// A sound that follows game time also resumes while the game is not simulating and
				// the animation is moving.
				if (attachedSound != null && attachedSound.Value.Key.State == Microsoft.Xna.Framework.Audio.SoundState.Paused && attachedSound.Value.Value.Value[0] && !global::Game.Game.Instance.Simulating && AnimationSpeed != 0) attachedSound.Value.Key.Resume();
			}
			CheckCreateAttachedSound();
		}
		#endregion
		#region Details
		/// <summary>
		/// Keys the sound the same way the emitters are keyed; on a change it detaches the old
		/// sound and, when visible, collects the wav files that match the key and plays one of
		/// them.
		/// </summary>
		private void CheckCreateAttachedSound()
		{
			var animationOrName = Animation;
			if (string.IsNullOrEmpty(animationOrName)) animationOrName = Name;
			if (global::Game.Game.EndsWith(animationOrName, "_Idle")) animationOrName = animationOrName.Substring(0, animationOrName.Length - "_Idle".Length);
			if (attachedSoundKey != animationOrName)
			{
				DisposeAttachedSound();
				attachedSoundKey = animationOrName;
				if (Visible && attachedSound == null)
				{
					Microsoft.Xna.Framework.Audio.SoundEffect soundEffect = null;
					var currentSoundPaths = new List<KeyValuePair<string, bool>>();
					foreach (var path in global::Game.Game.Instance.GetFiles(ContentFolder + attachedSoundKey, "wav"))
					{
						var pathHasNoExtension = path.Substring(0, path.Length - ".wav".Length);
						// The suffix test runs on a lower-cased copy; "_Looped" and "_looped" have
						// the same length, so the cut is correct either way.
						var looped = global::Game.Game.EndsWith(pathHasNoExtension.ToLower(), "_looped");
						if (looped) pathHasNoExtension = pathHasNoExtension.Substring(0, pathHasNoExtension.Length - "_Looped".Length);
						string animation;
						int frame;
						float x, y;
						int msStart, msEnd;
						// A file is kept only when Parse succeeds, leaves the path equal to
						// ContentFolder plus key (ignoring case), and reports an empty animation
						// and -1 for frame, x, y and msEnd; msStart may be set.
						if (SortedSpriteBatch.Parse(ref pathHasNoExtension, out animation, out frame, out x, out y, out msStart, out msEnd) && (ContentFolder + attachedSoundKey).ToLower() == pathHasNoExtension.ToLower() && animation == "" && frame == -1 && x == -1 && y == -1 && msEnd == -1)
						{
							// Rebuilds the only accepted name; folder "Fx/", key "Door", msStart
							// 250 and looped give "Fx/Door_250_Looped", and the file path must
							// equal it apart from case.
							var parsedFileIndex = ContentFolder + attachedSoundKey + (msStart == -1 ? "" : "_" + msStart) + (looped ? "_Looped" : "");
							if (path.Substring(0, path.Length - ".wav".Length).ToLower() == parsedFileIndex.ToLower()) currentSoundPaths.Add(new KeyValuePair<string, bool>(path, looped));
						}
					}
					while (currentSoundPaths.Count > 0)
					{
						// Loads a random candidate; a failed load removes it and the loop tries
						// again, while a successful load clears the list, so at most one sound is
						// attached.
						var randomSoundPathIndex = Random.Next(currentSoundPaths.Count);
						soundEffect = global::Game.Game.Instance.ContentLoad<Microsoft.Xna.Framework.Audio.SoundEffect>(currentSoundPaths[randomSoundPathIndex].Key);
						if (soundEffect != null)
						{
							// if something already started playing that sound this frame, that would be a waste of CPU
							// this also prevents the case of a first and last frame that are identical (3 frames total) from playing the sound twice in that frame
							if (!sameFrameDuplicateProxies.Contains(currentSoundPaths[randomSoundPathIndex].Key))
							{
								sameFrameDuplicateProxies.Add(currentSoundPaths[randomSoundPathIndex].Key);
								attachedSound = currentSounds.AddLast(new KeyValuePair<Microsoft.Xna.Framework.Audio.SoundEffectInstance, KeyValuePair<string, bool[]>>(soundEffect.CreateInstance(), new KeyValuePair<string, bool[]>(currentSoundPaths[randomSoundPathIndex].Key, new[] { !(this is Particle) || (this as Particle).UsesGameTime })));
								attachedSound.Value.Key.Volume = Sounds.Volume;
								attachedSound.Value.Key.IsLooped = currentSoundPaths[randomSoundPathIndex].Value;
								// Play followed by Pause leaves the instance ready but silent;
								// soundCreated lets the next Draw resume it.
								attachedSound.Value.Key.Play();
								attachedSound.Value.Key.Pause();
								soundCreated = true;
							}
							currentSoundPaths.Clear();
						}
						else
						{
							currentSoundPaths.RemoveAt(randomSoundPathIndex);
						}
					}
				}
			}
		}
		/// <summary>
		/// Moves the instance to the fade-out list, takes it off the shared list, removes one copy
		/// of its path from the duplicate list, and clears the key so the next check builds a new
		/// sound.
		/// </summary>
		private void DisposeAttachedSound()
		{
			if (attachedSound != null)
			{
				dispose.Add(attachedSound.Value.Key);
				currentSounds.Remove(attachedSound);
				sameFrameDuplicateProxies.Remove(attachedSound.Value.Value.Key);
				attachedSound = null;
				attachedSoundKey = null;
			}
		}
		public static class Sounds
		{
			static bool _pause = false;
			static float _volume = 1f;
			/// <summary>
			/// Only sounds whose flag is set follow the global pause, and only those whose paused
			/// state differs from the new value change.
			/// </summary>
			public static bool Pause { get { return _pause; } set { if (_pause != value) { _pause = value; foreach (var sound in currentSounds) if (sound.Value.Value[0] && (sound.Key.State == Microsoft.Xna.Framework.Audio.SoundState.Paused) != Pause) if (Pause) sound.Key.Pause(); else sound.Key.Resume(); } } }
			/// <summary>
			/// New volumes go to playing sounds; sounds already fading keep their own falling
			/// volume.
			/// </summary>
			public static float Volume { get { return _volume; } set { if (_volume != value) { _volume = value; foreach (var sound in currentSounds) sound.Key.Volume = Volume; } } }
		}
		#region AudioAttributes
		#region Uses
		/// <summary>
		/// Registers the frame-end handler once per type; it needs Game.Instance to exist before
		/// this type is first used.
		/// </summary>
		static AudibleSortedSpriteBatch()
		{
			global::Game.Game.Instance.DrawEnds += gameTime =>
			{
				sameFrameDuplicateProxies.Clear();
				for (var i = 0; i < dispose.Count; i++)
				{
					// Volume falls by 4 per second of game time, so a sound at full volume goes
					// silent in 0.25 s, about 15 frames at 60 fps.
					dispose[i].Volume = Math.Max(0, dispose[i].Volume - 4 * (float)gameTime.ElapsedGameTime.TotalSeconds);
					// Stepping i back after RemoveAt keeps the following entry from being skipped.
					if (dispose[i].Volume == 0) { dispose[i].Stop(); dispose[i].Dispose(); dispose.RemoveAt(i); i--; }
				}
			};
		}
		#endregion
		#endregion
		#endregion
	}
}
