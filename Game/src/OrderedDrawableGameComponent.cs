/*
 * Schedules Update and Draw calls for components that are not registered with the game themselves.
 * A single hidden DrawableGameComponent forwarder sits in the game's component list, and on each
 * of its own Update and Draw calls it runs one shared pass over two collections: one holds enabled
 * components in UpdateOrder, the other holds visible components ordered by Priority, screen
 * position and SubPriority. Components never touch the active lists directly. Construction,
 * Visible or Enabled changes and disposal queue a component's node in the collection's
 * ActivityChanged queue, and the next pass moves that node to Active or Inactive, or drops it.
 * Sort-key setters only flag a resort, which the pass performs before calling the components in
 * order.
 */
namespace Game
{
	using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using System;
	using System.Collections;
	using System.Collections.Generic;

	// Replacement for DrawableGameComponent whose draw order also depends on priority and sort position
	public abstract class OrderedDrawableGameComponent : IDrawable, IUpdateable, IDisposable
	{
		// Used to propagate Draw() and Update() calls. Ensures certain order of forwarding all DrawableGameComponents.
		private class Forwarder : DrawableGameComponent
		{
			/// <summary>
			/// Shared pass run by both Draw and Update. It starts null and gets its body from
			/// GameComponents' static constructor, which runs when the first collection below is
			/// built. Its initializer must stay above those fields, since static initializers run
			/// in textual order and a later null assignment would discard the body.
			/// </summary>
			private static Action<GameComponents, GameTime> Process = null;
			/// <summary>
			/// Visible components are sorted ascending by Priority, then SortPosition.Y, then X
			/// signed by HorizontalSortingOrder, then SubPriority, and earlier entries are drawn
			/// first. Example with RightToLeft (+1), equal Priority and Y: X values 10 and 20
			/// compare as -1, so the X=10 component draws first; LeftToRight turns that into +1.
			/// The custom comparison decides every comparison here, so DrawOrder does not affect
			/// this sequence.
			/// </summary>
			public static readonly GameComponents DrawableGameComponents = new GameComponents(
				component => component.Visible,
				(component, gameTime) => component.Draw(gameTime),
				component => component.DrawOrder,
                (lhs, rhs) => {
                    int result;
                    // Each nested if runs only when the previous key tied, so result holds the
                    // first non-zero key comparison, or else the SubPriority one.
                    if ((result = lhs.Priority.CompareTo(rhs.Priority)) == 0)
                    if ((result = lhs.SortPosition.Y.CompareTo(rhs.SortPosition.Y)) == 0)
                    if ((result = ((int)HorizontalSortingOrder) * lhs.SortPosition.X.CompareTo(rhs.SortPosition.X)) == 0)
                    {
                        result = lhs.SubPriority.CompareTo(rhs.SubPriority);
                    }
                    return result;
                }
			);
			/// <summary>
			/// No custom comparison is given, so the comparer falls back to UpdateOrder ascending.
			/// </summary>
			public static readonly GameComponents UpdateableGameComponents = new GameComponents(
				component => component.Enabled,
				(component, gameTime) => component.Update(gameTime),
				component => component.UpdateOrder,
                null
			);

			/// <summary>
			/// Touching Forwarder for the first time creates its single instance, which registers
			/// itself with Game.Instance.
			/// </summary>
			static Forwarder()
			{
				new Forwarder();
			}

			public class GameComponents
			{
				private class GameComponentsComparer : IComparer
				{
					private readonly Func<OrderedDrawableGameComponent, int> GetOrder;
					private readonly Comparison<OrderedDrawableGameComponent> CustomComparison;
					public GameComponentsComparer(Func<OrderedDrawableGameComponent, int> getOrder, Comparison<OrderedDrawableGameComponent> customComparison)
					{
						GetOrder = getOrder;
						CustomComparison = customComparison;
					}
					/// <summary>
					/// Uses the custom comparison when one is given and both values are components;
					/// otherwise compares the getOrder values.
					/// </summary>
					public int Compare(object lhs, object rhs)
					{
						if (CustomComparison != null && lhs is OrderedDrawableGameComponent && rhs is OrderedDrawableGameComponent)
						{
							return CustomComparison((OrderedDrawableGameComponent)lhs, (OrderedDrawableGameComponent)rhs);
						}
						else
						{
							return GetOrder((OrderedDrawableGameComponent)lhs).CompareTo(GetOrder((OrderedDrawableGameComponent)rhs));
						}
					}
				}

				/// <summary>
				/// Queue of wrappers, each holding this component's node for the collection. A
				/// component is queued at construction, on an activity change and on disposal, and
				/// each pass empties the queue.
				/// </summary>
				public readonly LinkedList<LinkedList<OrderedDrawableGameComponent>.LinkedListNode<OrderedDrawableGameComponent>> ActivityChanged = new LinkedList<LinkedList<OrderedDrawableGameComponent>.LinkedListNode<OrderedDrawableGameComponent>>();
				private readonly Func<OrderedDrawableGameComponent, bool> IsActive;
				private readonly Action<OrderedDrawableGameComponent, GameTime> Action;
				private readonly Func<OrderedDrawableGameComponent, int> GetOrder;
				private readonly LinkedList<OrderedDrawableGameComponent> Active = new LinkedList<OrderedDrawableGameComponent>();
				private readonly LinkedList<OrderedDrawableGameComponent> Inactive = new LinkedList<OrderedDrawableGameComponent>();
				private readonly GameComponentsComparer Comparer;
				/// <summary>
				/// Scratch lists for the resort. activeUnsorted holds nodes pulled out of Active,
				/// and activeSortedDigest holds one ascending run of them until it is merged back;
				/// both are empty between passes.
				/// </summary>
				private readonly LinkedList<OrderedDrawableGameComponent> activeUnsorted = new LinkedList<OrderedDrawableGameComponent>();
				private readonly LinkedList<OrderedDrawableGameComponent> activeSortedDigest = new LinkedList<OrderedDrawableGameComponent>();
				/// <summary>
				/// Set when a node may be out of place in Active; cleared only after a resort.
				/// </summary>
				private bool orderChanged;

				public GameComponents(Func<OrderedDrawableGameComponent, bool> isActive, Action<OrderedDrawableGameComponent, GameTime> action, Func<OrderedDrawableGameComponent, int> getOrder, Comparison<OrderedDrawableGameComponent> customComparison)
				{
					IsActive = isActive;
					Action = action;
					GetOrder = getOrder;
					Comparer = new GameComponentsComparer(getOrder, customComparison);
				}

				static GameComponents()
				{
					Process += (components, gameTime) =>
					{
						// Drains the queue. Next is read first because the wrapper is removed from
						// the queue at the end of each iteration.
						for (var activityChangedNode = components.ActivityChanged.First; activityChangedNode != null;)
						{
							var nextNode = activityChangedNode.Next;

							// Detaches the component's node from Active or Inactive, wherever an
							// earlier pass put it; a newly built component's node is in neither
							// list.
							if (activityChangedNode.Value.List != null)
							{
								activityChangedNode.Value.List.Remove(activityChangedNode.Value);
							}
							// Disposed components are not re-added, so here they leave both lists
							// for good.
							if (!activityChangedNode.Value.Value.disposed)
							{
								if (components.IsActive(activityChangedNode.Value.Value))
								{
									components.Active.AddLast(activityChangedNode.Value);

									// Appending at the end can only break the order against the
									// previous node, so one comparison is enough.
									if (!components.orderChanged && activityChangedNode.Value.Previous != null)
									{
										if (components.Comparer.Compare(activityChangedNode.Value.Previous.Value, activityChangedNode.Value.Value) > 0)
										{
											components.orderChanged = true;
										}
									}
								}
								else
								{
									components.Inactive.AddLast(activityChangedNode.Value);
								}
							}

							// The setters and Dispose re-queue a wrapper only when it is in no
							// list, so removing it here lets later changes queue it again.
							activityChangedNode.List.Remove(activityChangedNode);

							activityChangedNode = nextNode;
						}

						// Use insert sort.
						if (components.orderChanged)
						{
							// Get partially sorted slice and unsorted slice of the list.
							var activeNode = components.Active.First;
							OrderedDrawableGameComponent lastValue = null;
							// First pass keeps in Active the greedy ascending run that starts at
							// the head, and moves every node smaller than the last kept value to
							// activeUnsorted. Example with keys 1,3,2,4,0: 1, 3 and 4 stay, while
							// 2 and 0 move.
							for (var nextNode = (LinkedList<OrderedDrawableGameComponent>.LinkedListNode<OrderedDrawableGameComponent>)null; activeNode != null; activeNode = nextNode)
							{
								nextNode = activeNode.Next;
								if (lastValue == null || components.Comparer.Compare(activeNode.Value, lastValue) >= 0)
								{
									lastValue = activeNode.Value;
									continue;
								}

								// Move current node to unsorted slice.
								components.Active.Remove(activeNode);
								components.activeUnsorted.AddLast(activeNode);
							}

							// Sort unsorted slice, sort them according to their orders, merge two slices into original list.
							while (components.activeUnsorted.Count > 0 || components.activeSortedDigest.Count > 0)
							{
								// Sort unsorted slice; create new sorted list of nodes.
								lastValue = null;
								for (var unsortedNode = components.activeUnsorted.First; unsortedNode != null;)
								{
									var unsortedNextNode = unsortedNode.Next;
									if (lastValue == null || components.Comparer.Compare(unsortedNode.Value, lastValue) >= 0)
									{
										components.activeUnsorted.Remove(unsortedNode);
										lastValue = unsortedNode.Value;
										components.activeSortedDigest.AddLast(unsortedNode);
									}
									unsortedNode = unsortedNextNode;
								}

								activeNode = components.Active.First;

								// Merge sorted node list into sorted slice of original active node list.
								while (components.activeSortedDigest.First != null)
								{
									// Because the run is ascending, the scan never moves back.
									// Each run node goes before the first Active node that
									// compares greater, so on equal keys the existing nodes stay
									// ahead. Past the end, nodes are appended and activeNode
									// points at the last appended one.
									if (activeNode == null || components.Comparer.Compare(activeNode.Value, components.activeSortedDigest.First.Value) > 0)
									{
										var unsortedNode = components.activeSortedDigest.First;
										components.activeSortedDigest.Remove(unsortedNode);
										if (activeNode == null)
										{
											// Add whole newly sorted list at the end of the list.
											activeNode = components.Active.AddLast(unsortedNode);
										}
										else
										{
											// Merge newly sorted list into the original list. Sorting done.
											components.Active.AddBefore(activeNode, unsortedNode);
										}
									}
									else
									{
										activeNode = activeNode.Next;
									}
								}
							}

							components.orderChanged = false;
						}

						// Call Update/Draw on active components.
						foreach (var component in components.Active)
						{
							// Activity and disposal changes made during this frame only reach the
							// lists on the next pass, so they are checked again before each call.
							if (components.IsActive(component) && !component.disposed)
							{
								components.Action(component, gameTime);
							}
						}
					};
				}

				/// <summary>
				/// Called by the sort-key setters. It flags a resort only if the node sits in
				/// Active and now compares out of order with a neighbour; inactive nodes get the
				/// append check when the pass moves them back.
				/// </summary>
				public void CheckOrderChanged(LinkedList<OrderedDrawableGameComponent>.LinkedListNode<OrderedDrawableGameComponent> node)
				{
					if (!orderChanged && node.List == Active)
					{
						if (node.Previous != null && Comparer.Compare(node.Previous.Value, node.Value) > 0)
						{
							orderChanged = true;
						}
						else if (node.Next != null && Comparer.Compare(node.Next.Value, node.Value) < 0)
						{
							orderChanged = true;
						}
					}
				}
			}

			private static Forwarder instance;

			/// <summary>
			/// Initializes the single forwarder and adds it to Game.Instance's components; Join
			/// adds it to other games.
			/// </summary>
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
				if (game != null && !game.Components.Contains(instance))
					game.Components.Add(instance);
			}

			public override void Draw(GameTime gameTime)
			{
				// Runs the base behaviour first, then the shared pass over the matching
				// collection; Update does the same with the update collection.
				base.Draw(gameTime);
				Process(DrawableGameComponents, gameTime);
			}

			public override void Update(GameTime gameTime)
			{
				base.Update(gameTime);
				Process(UpdateableGameComponents, gameTime);
			}
		}

		/// <summary>
		/// The values serve as a multiplier on the X comparison in the drawable comparer.
		/// </summary>
		public enum HorizontalSortingOrderValue
		{
			LeftToRight = -1,
			RightToLeft = +1,
		}
		/// <summary>
		/// Static, so it applies to every component; changing it does not flag a resort by itself.
		/// </summary>
		public static HorizontalSortingOrderValue HorizontalSortingOrder = HorizontalSortingOrderValue.RightToLeft;

		/// <summary>
		/// This component's node in the drawable collection's Active or Inactive list, with the
		/// queue wrapper holding it below; updateablesNode and enabledChangedNode play the same
		/// roles for the update collection.
		/// </summary>
		private readonly LinkedList<OrderedDrawableGameComponent>.LinkedListNode<OrderedDrawableGameComponent> drawablesNode;
		private readonly LinkedList<LinkedList<OrderedDrawableGameComponent>.LinkedListNode<OrderedDrawableGameComponent>>.LinkedListNode<LinkedList<OrderedDrawableGameComponent>.LinkedListNode<OrderedDrawableGameComponent>> visibleChangedNode;
		private readonly LinkedList<OrderedDrawableGameComponent>.LinkedListNode<OrderedDrawableGameComponent> updateablesNode;
		private readonly LinkedList<LinkedList<OrderedDrawableGameComponent>.LinkedListNode<OrderedDrawableGameComponent>>.LinkedListNode<LinkedList<OrderedDrawableGameComponent>.LinkedListNode<OrderedDrawableGameComponent>> enabledChangedNode;
		private bool disposed;

		/// <summary>
		/// Join touches Forwarder first, creating the forwarder on first use, and adds it to this
		/// game if the game lacks it. Both nodes are queued, so the component is drawn or updated
		/// only from the next pass on.
		/// </summary>
		public OrderedDrawableGameComponent(Game game)
		{
			Game = game;
			Forwarder.Join(game);
			drawablesNode = new LinkedList<OrderedDrawableGameComponent>.LinkedListNode<OrderedDrawableGameComponent>(this);
			visibleChangedNode = Forwarder.DrawableGameComponents.ActivityChanged.AddLast(drawablesNode);
			updateablesNode = new LinkedList<OrderedDrawableGameComponent>.LinkedListNode<OrderedDrawableGameComponent>(this);
			enabledChangedNode = Forwarder.UpdateableGameComponents.ActivityChanged.AddLast(updateablesNode);
		}

		/// <summary>
		/// Null when no game was given.
		/// </summary>
		public GraphicsDevice GraphicsDevice { get { return Game != null ? Game.GraphicsDevice : null; } }

		public readonly Game Game;

		bool _visible = true;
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

					// The change takes effect on the next draw pass; the wrapper is queued unless
					// it is still waiting from an earlier change.
					if (visibleChangedNode.List == null)
					{
						Forwarder.DrawableGameComponents.ActivityChanged.AddLast(visibleChangedNode);
					}
				}
			}
		}

		int _drawOrder = 0;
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

					// Only raises the event; the drawable comparer does not read DrawOrder, so no
					// resort is flagged.
					OnDrawOrderChanged(this, EventArgs.Empty);
				}
			}
		}

        Vector2 _sortPosition = Vector2.Zero;
        public Vector2 SortPosition
        {
            get
            {
                return _sortPosition;
            }
            set
            {
                if (_sortPosition != value)
                {
                    _sortPosition = value;

                    // Position, Priority and SubPriority are the drawable sort keys, and a change
                    // to any of them only flags a resort, which runs at the next draw pass.
                    Forwarder.DrawableGameComponents.CheckOrderChanged(drawablesNode);
                }
            }
        }

        float _priority;
        public float Priority
        {
            get
            {
                return _priority;
            }
            set
            {
                if (_priority != value)
                {
                    _priority = value;

                    Forwarder.DrawableGameComponents.CheckOrderChanged(drawablesNode);
                }
            }
        }
        float _subPriority;
        public float SubPriority
        {
            get
            {
                return _subPriority;
            }
            set
            {
                if (_subPriority != value)
                {
                    _subPriority = value;

                    Forwarder.DrawableGameComponents.CheckOrderChanged(drawablesNode);
                }
            }
        }

		public event EventHandler<EventArgs> VisibleChanged;
		public event EventHandler<EventArgs> DrawOrderChanged;

		// Overridable. Does nothing.
		public virtual void Draw(GameTime gameTime) { }

		bool _enabled = true;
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
					{
						// Same queueing as Visible, but for the update pass.
						Forwarder.UpdateableGameComponents.ActivityChanged.AddLast(enabledChangedNode);
					}
				}
			}
		}

		int _updateOrder = 0;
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

					// UpdateOrder is the update collection's sort key.
					Forwarder.UpdateableGameComponents.CheckOrderChanged(updateablesNode);
				}
			}
		}

		public event EventHandler<EventArgs> EnabledChanged;
		public event EventHandler<EventArgs> UpdateOrderChanged;

		// Overridable. Does nothing.
		public virtual void Update(GameTime gameTime) { }

		public event EventHandler<EventArgs> Disposed;

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Excercutes IDispose logic.
		/// </summary>
		/// <param name="disposing">
		/// Set to <value>true</value> if called from <value>IDisposable.Dispose()</value>,
		/// call from finalizer (Destructor) with false.
		/// The other references should be disposed by managed objects
		/// only if disposing is true because managed object may have been finalized at the time.
		/// </param>
		protected virtual void Dispose(bool disposing)
		{
			// Marking the component disposed and queueing both wrappers makes the next Draw and
			// Update passes detach its nodes and never re-add them. The disposed check in the call
			// loop also skips it for the rest of the current pass.
			disposed = true;

			if (visibleChangedNode.List == null)
			{
				Forwarder.DrawableGameComponents.ActivityChanged.AddLast(visibleChangedNode);
			}
			if (enabledChangedNode.List == null)
			{
				Forwarder.UpdateableGameComponents.ActivityChanged.AddLast(enabledChangedNode);
			}

			// Raised after the component is queued for removal.
			if (Disposed != null)
			{
				Disposed(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Evokes DrawOrderChanged event.
		/// Should be overriden and called by derived class before other clean-up logic.
		/// </summary>
		protected virtual void OnDrawOrderChanged(object sender, EventArgs args)
		{
			if (DrawOrderChanged != null)
			{
				DrawOrderChanged(this, EventArgs.Empty);
			}
		}
		
		/// <summary>
		/// Evokes VisibleChanged event.
		/// Should be overriden and called by derived class before other clean-up logic.
		/// </summary>
		protected virtual void OnVisibleChanged(object sender, EventArgs args)
		{
			if (VisibleChanged != null)
			{
				VisibleChanged(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Evokes EnabledChanged event.
		/// Should be overriden and called by derived class before other clean-up logic.
		/// </summary>
		protected virtual void OnEnabledChanged(object sender, EventArgs args)
		{
			if (EnabledChanged != null)
			{
				EnabledChanged(this, EventArgs.Empty);
			}
		}
		
		/// <summary>
		/// Evokes UpdateOrderChanged event.
		/// Should be overriden and called by derived class before other clean-up logic.
		/// </summary>
		protected virtual void OnUpdateOrderChanged(object sender, EventArgs args)
		{
			if (UpdateOrderChanged != null)
			{
				UpdateOrderChanged(this, EventArgs.Empty);
			}
		}
	}
}
