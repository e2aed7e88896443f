/*
 * GUI function that attaches an empty Disposed handler to each control it is notified of.
 */
using Microsoft.Xna.Framework;

namespace Game
{
  internal class LoadLevel : GameBase.GUIFunction
  {
    public void OnControlCreated(GameBase.XControl control, string arguments)
    {
      control.Disposed += (sender, e) => { };
    }
  }
}
