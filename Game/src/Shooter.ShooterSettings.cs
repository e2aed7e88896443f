/*
 * Abstract settings object for a shooter, built on GameObject: its Type property exposes the base
 * type as the nested TypeClass, which holds an aim speed and a drop speed serialized as data
 * members, plus a read-only mana-for-matches value.
 */
using System.ComponentModel;
using Microsoft.Xna.Framework;
using System.Runtime.Serialization;

namespace Game
{
  public partial class Shooter
  {
    #region Constructors
    public abstract partial class ShooterSettings : GameObject
    {
      #region Properties
      /// <summary>
      /// Hides the base Type; the as cast yields null when the base type is not a
      /// ShooterSettings.TypeClass.
      /// </summary>
      new public TypeClass Type
      {
        get
        {
          return base.Type as TypeClass;
        }
      }
      #endregion



      protected ShooterSettings(Vector2 currentPosition, string contentFolder)
        : base(currentPosition, contentFolder)
      {
      }



      #region Type Class
      public partial class TypeClass : GameObject.TypeClass
      {
        #region AimSpeed
        [DataMember, Serialized]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public float AimSpeed
        {
          get
          {
            return this._aimSpeed;
          }

          set
          {
            this._aimSpeed = value;
          }
        }
        #endregion
        #region DropSpeed
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DataMember, Serialized]
        public float DropSpeed { get; set; }
        #endregion
        #region ManaForMatches
        /// <summary>
        /// Has no setter here and, unlike the two speeds, carries no DataMember attribute.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public ManaForMatchesValue ManaForMatches
        {
          get
          {
            return this._manaForMatches;
          }
        }
        #endregion
      }
      #endregion
    }
    #endregion
  }
}
