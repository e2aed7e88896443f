using System;

namespace Microsoft.Xna.Framework.Input.Touch
{
    /// <summary>
    /// Describes a single touch point on a touch screen.
    /// </summary>
    public struct TouchLocation : IEquatable<TouchLocation>
    {
        /// <summary>
        /// Id of the touch location.
        /// </summary>
        public int Id { get { return _id; } }
        private readonly int _id;

        /// <summary>
        /// Position of the touch location.
        /// </summary>
        public Vector2 Position { get { return _position; } }
        private readonly Vector2 _position;

        /// <summary>
        /// State of the touch location.
        /// </summary>
        public TouchLocationState State { get { return _state; } }
        private readonly TouchLocationState _state;

        /// <summary>
        /// Constructs a touch location.
        /// </summary>
        /// <param name="id">The id of the touch location.</param>
        /// <param name="state">The state of the touch location.</param>
        /// <param name="position">The position of the touch location.</param>
        public TouchLocation(int id, TouchLocationState state, Vector2 position)
        {
            // Values are stored as given without range checks, so any id, including a negative
            // one, is kept.
            _id = id;
            _state = state;
            _position = position;
        }

        /// <summary>
        /// Compares for equality against another TouchLocation.
        /// </summary>
        /// <param name="other">The TouchLocation to compare this TouchLocation to.</param>
        /// <returns>True if the TouchLocations are equal, false if not.</returns>
        public bool Equals(TouchLocation other)
        {
            // All three fields must match, so the same id in a new state is a different location.
            // Position is compared exactly, so the slightest float difference makes them unequal.
            return
                (Id == other.Id) && (Position == other.Position) && (State == other.State);
        }
    }
}
