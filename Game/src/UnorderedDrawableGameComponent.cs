/*
 * Gives components Draw and Update calls without listing each one in a game's component
 * collection: one hidden Forwarder, a DrawableGameComponent added to the game, runs each visible
 * component's Draw and each enabled one's Update. For each pass, a component owns a node in that
 * pass's Active or Inactive list, plus a wrapper node queued in ActivityChanged on creation, on a
 * Visible or Enabled change, and on Dispose. Each pass first drains the queue, so changes take
 * effect at the next pass. DrawOrder and UpdateOrder only raise events; calls follow the order in
 * which components entered Active.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Game
{
	public abstract class UnorderedDrawableGameComponent : IDrawable, IUpdateable, IDisposable
	{
		public readonly Game Game;
		
		/// <summary>
		/// Null when the component was made without a game.
		/// </summary>
		public GraphicsDevice GraphicsDevice { get { return Game == null ? null : Game.GraphicsDevice; } }
		
		private readonly LinkedList<UnorderedDrawableGameComponent>.LinkedListNode<UnorderedDrawableGameComponent> drawablesNode;
		private readonly LinkedList<LinkedList<UnorderedDrawableGameComponent>.LinkedListNode<UnorderedDrawableGameComponent>>.LinkedListNode<LinkedList<UnorderedDrawableGameComponent>.LinkedListNode<UnorderedDrawableGameComponent>> visibleChangedNode;
		private bool _visible = true;
		private int _drawOrder;
		
		/// <summary>
		/// The first component needs Game.Instance to exist, since touching Forwarder here runs its
		/// static constructor, which builds the forwarder on that game.
		/// </summary>
		public UnorderedDrawableGameComponent(Game game)
		{
			Game = game;
			Forwarder.Join(game);
			
			drawablesNode = new LinkedList<UnorderedDrawableGameComponent>.LinkedListNode<UnorderedDrawableGameComponent>(this);
			// Queuing both nodes lets the next pass file the component as active or inactive;
			// until then it gets no calls.
			visibleChangedNode = Forwarder.DrawableGameComponents.ActivityChanged.AddLast(drawablesNode);
			
			updateablesNode = new LinkedList<UnorderedDrawableGameComponent>.LinkedListNode<UnorderedDrawableGameComponent>(this);
			enabledChangedNode = Forwarder.UpdateableGameComponents.ActivityChanged.AddLast(updateablesNode);
		}
		
		public bool Visible
		{
			get
			{
				return _visible;
			}
			set
			{
				if (_visible != value)
				{
					_visible = value;
					OnVisibleChanged(this, EventArgs.Empty);
					// The node is queued only when it is not already waiting, so several changes
					// in one frame queue it once. Active and Inactive are not touched here, so
					// they stay unchanged while a pass enumerates Active.
					if (visibleChangedNode.List == null)
						Forwarder.DrawableGameComponents.ActivityChanged.AddLast(visibleChangedNode);
				}
			}
		}
		public int DrawOrder
		{
			get
			{
				return _drawOrder;
			}
			set
			{
				if (_drawOrder != value)
				{
					_drawOrder = value;
					OnDrawOrderChanged(this, EventArgs.Empty);
				}
			}
		}
		public event EventHandler<EventArgs> VisibleChanged;
		public event EventHandler<EventArgs> DrawOrderChanged;
        
		public virtual void Draw(GameTime gameTime)
		{
		}
		
		private readonly LinkedList<UnorderedDrawableGameComponent>.LinkedListNode<UnorderedDrawableGameComponent> updateablesNode;
		private readonly LinkedList<LinkedList<UnorderedDrawableGameComponent>.LinkedListNode<UnorderedDrawableGameComponent>>.LinkedListNode<LinkedList<UnorderedDrawableGameComponent>.LinkedListNode<UnorderedDrawableGameComponent>> enabledChangedNode;
		private bool _enabled = true;
		private int _updateOrder;
		
		public bool Enabled
		{
			get
			{
				return _enabled;
			}
			set
			{
				if (_enabled != value)
				{
					_enabled = value;
					OnEnabledChanged(this, EventArgs.Empty);
					if (enabledChangedNode.List == null)
						Forwarder.UpdateableGameComponents.ActivityChanged.AddLast(enabledChangedNode);
				}
			}
		}
		public int UpdateOrder
		{
			get
			{
				return _updateOrder;
			}
			set
			{
				if (_updateOrder != value)
				{
					_updateOrder = value;
					OnUpdateOrderChanged(this, EventArgs.Empty);
				}
			}
		}
		public event EventHandler<EventArgs> EnabledChanged;
		public event EventHandler<EventArgs> UpdateOrderChanged;
		
		public virtual void Update(GameTime gameTime)
		{
		}
		
		#region Forwarder
		private class Forwarder : DrawableGameComponent
		{
			public class GameComponents
			{
				private readonly Func<UnorderedDrawableGameComponent, bool> IsActive;
				private readonly Action<UnorderedDrawableGameComponent, GameTime> Action;
				public readonly LinkedList<LinkedList<UnorderedDrawableGameComponent>.LinkedListNode<UnorderedDrawableGameComponent>> ActivityChanged = new LinkedList<LinkedList<UnorderedDrawableGameComponent>.LinkedListNode<UnorderedDrawableGameComponent>>();
				private readonly LinkedList<UnorderedDrawableGameComponent> Active = new LinkedList<UnorderedDrawableGameComponent>();
				private readonly LinkedList<UnorderedDrawableGameComponent> Inactive = new LinkedList<UnorderedDrawableGameComponent>();
				
				public GameComponents(Func<UnorderedDrawableGameComponent, bool> isActive, Action<UnorderedDrawableGameComponent, GameTime> action)
				{
					IsActive = isActive;
					Action = action;
				}
				
				static GameComponents()
				{
					Process += delegate(GameComponents components, GameTime gameTime)
						{
							// Drains the queue: each wrapped node leaves its current list and
							// joins Active or Inactive according to the current Visible or Enabled
							// value. Disposed components join neither list and so drop out for
							// good.
							for (var node = components.ActivityChanged.First; node != null; )
							{
								var next = node.Next;
								if (node.Value.List != null)
									node.Value.List.Remove(node.Value);
								if (!node.Value.Value.disposed)
									if (components.IsActive(node.Value.Value)) components.Active.AddLast(node.Value);
									else components.Inactive.AddLast(node.Value);
								node.List.Remove(node);
								node = next;
							}
							// Both checks are repeated because a Draw or Update may hide, disable
							// or dispose a component during the same pass; the queue catches up on
							// the next pass.
							foreach (var component in components.Active)
								if (components.IsActive(component) && !component.disposed)
									components.Action(component, gameTime);
						};
				}
			}
			
			/// <summary>
			/// This initializer must stay before the two GameComponents fields. Building the first
			/// of them runs the GameComponents static constructor, which adds the pass logic to
			/// Process, and a null assignment placed after it would erase that logic.
			/// </summary>
			private static Action<GameComponents, GameTime> Process = null;
			public static readonly GameComponents DrawableGameComponents = new GameComponents(
				delegate(UnorderedDrawableGameComponent component) { return component.Visible; },
				delegate(UnorderedDrawableGameComponent component, GameTime gameTime) { component.Draw(gameTime); });
			public static readonly GameComponents UpdateableGameComponents = new GameComponents(
				delegate(UnorderedDrawableGameComponent component) { return component.Enabled; },
				delegate(UnorderedDrawableGameComponent component, GameTime gameTime) { component.Update(gameTime); });
			
			static Forwarder()
			{
				new Forwarder();
			}
			
			private static Forwarder instance;

			private Forwarder()
				: base(global::Game.Game.Instance)
			{
				instance = this;
				Initialize();
				Game.Components.Add(this);
			}

			/// <summary>
			/// A game made after the first (one process may run several in turn) gets the single
			/// forwarder among its components too.
			/// </summary>
			public static void Join(Game game)
			{
				if (game != null && instance != null && !game.Components.Contains(instance))
					game.Components.Add(instance);
			}
			
			/// <summary>
			/// Runs the base draw first, then Draw on each visible, undisposed component.
			/// </summary>
			public override void Draw(GameTime gameTime)
			{
				base.Draw(gameTime);
				Process(DrawableGameComponents, gameTime);
			}
			public override void Update(GameTime gameTime)
			{
				base.Update(gameTime);
				Process(UpdateableGameComponents, gameTime);
			}
		}
		#endregion
		
		private bool disposed;
		
		public void Dispose()
		{
			Dispose(true);
		}
		/// <summary>
		/// Queues both nodes so the next passes take the component out of Active and Inactive. From
		/// this call on it gets no more Draw or Update calls, even later in the current pass,
		/// because each pass checks disposed.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			disposed = true;
			
			if (visibleChangedNode.List == null)
				Forwarder.DrawableGameComponents.ActivityChanged.AddLast(visibleChangedNode);
			
			if (enabledChangedNode.List == null)
				Forwarder.UpdateableGameComponents.ActivityChanged.AddLast(enabledChangedNode);
			
			if (Disposed != null)
				Disposed(this, EventArgs.Empty);
		}
		public event EventHandler<EventArgs> Disposed;
		
		/// <summary>
		/// Each of these raises its event with this and EventArgs.Empty, whatever sender and args
		/// it was given.
		/// </summary>
		protected virtual void OnDrawOrderChanged(object sender, EventArgs args)
		{
			if (DrawOrderChanged != null)
				DrawOrderChanged(this, EventArgs.Empty);
		}
		protected virtual void OnVisibleChanged(object sender, EventArgs args)
		{
			if (VisibleChanged != null)
				VisibleChanged(this, EventArgs.Empty);
		}
		protected virtual void OnEnabledChanged(object sender, EventArgs args)
		{
			if (EnabledChanged != null)
				EnabledChanged(this, EventArgs.Empty);
		}
		protected virtual void OnUpdateOrderChanged(object sender, EventArgs args)
		{
			if (UpdateOrderChanged != null)
				UpdateOrderChanged(this, EventArgs.Empty);
		}
	}
}
