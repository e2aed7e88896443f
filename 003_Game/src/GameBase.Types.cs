using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework;

namespace Game
{
	public abstract partial class GameBase
	{
		/// <summary>
		/// A level's outcome. The names standing for one value are the words the callers use for it:
		/// no result, lost, and won from 2 up, one step a star (5 builds 2 + stars - 1).
		/// PurchasedOrCompleted is the first value past Won, where a LevelState's Won (3) lands
		/// when cast to Results (GroupsDescription.ChangeState).
		/// </summary>
		public enum Results
		{
			None = 0,
			Nothing = None,
			Undecided = None,
			Incomplete = None,
			Unknown = None,
			Lost = 1,
			Won = 2,
			Win = Won,
			Completed = Won,
			LostChanged_Restart = Won,
			PurchasedOrCompleted = Won + 1,
		}

		public enum GameModes { Normal, NonInteractive }

		public enum Zoom { None, Screen, Mouse, Auto }

		/// <summary>
		/// The functions of GUI controls that GameBase handles itself (the shop has its own).
		/// </summary>
		public enum ButtonFunctions { Exit, ToggleFullScreen, UseCustomMouseCursor, WikiForward, WikiBackward, ScrollCanvas }

		/// <summary>
		/// A class named in a GUI definition line: LoadGUI creates it and hands it each control
		/// created from that line, with the line's argument string.
		/// </summary>
		public interface GUIFunction
		{
			void OnControlCreated( XControl control, string arguments );
		}

		public delegate void ActionRef<T1, T2>( T1 arg1, ref T2 arg2 );
		public delegate void ActionRef<T1, T2, T3>( T1 arg1, T2 arg2, ref T3 arg3 );
		public delegate void ActionRef<T1, T2, T3, T4, T5, T6>( T1 arg1, T2 arg2, T3 arg3, T4 arg4, ref T5 arg5, T6 arg6 );

		private sealed class aa
		{
			public GameBase ml;
		}

		private sealed class ab
		{
		}

		private sealed class ac
		{
		}

		private sealed class ad
		{
		}

		public partial class Shop
		{
			private sealed class eb
			{
			}

			private sealed class ej
			{
			}
		}
	}
}
