/*
 * Tile game object that keeps a separate CurrentPosition and reports each change of it. The setter
 * raises the class-wide CurrentPositionChanged event with the new and old values, then the
 * instance's CurrentPositioned event, and finally copies the value into the inherited Position.
 */
using System;
using Microsoft.Xna.Framework;

namespace Game
{
  public abstract class GameObjectTile : GameObject
  {
    public new TypeClass Type { get { return base.Type as TypeClass; } }

    /// <summary>
    /// Starts as NaN, and NaN never equals itself, so while the field holds NaN every assignment
    /// counts as a change and fires both events.
    /// </summary>
    private Vector2 _currentPosition = new Vector2(float.NaN, float.NaN);
    protected GameObjectTile(Vector2 currentPosition, string contentFolder)
      : base(currentPosition, contentFolder)
    {
    }

    public Vector2 CurrentPosition
    {
      get
      {
        return _currentPosition;
      }
      set
      {
        if (_currentPosition != value)
        {
          var oldPosition = _currentPosition;
          _currentPosition = value;

          if (CurrentPositionChanged != null)
            CurrentPositionChanged(this, _currentPosition, oldPosition);

          if (CurrentPositioned != null)
            CurrentPositioned();
        }

        // Runs even when the value is unchanged, so Position is re-synced on every set.
        Position = _currentPosition;
      }
    }
    public event Action CurrentPositioned;

    public delegate void CurrentPositionChangedDelegate(GameObjectTile gameObject, Vector2 currentPosition, Vector2 oldPosition);
    public static event CurrentPositionChangedDelegate CurrentPositionChanged;

    public override bool SetAnimation(string name, float lengthInSeconds, float start, float end, bool loop)
    {
      return base.SetAnimation(name, lengthInSeconds, start, end, loop);
    }

    public new abstract class TypeClass : GameObject.TypeClass
    {
      protected TypeClass()
      {
      }
    }
  }
}
