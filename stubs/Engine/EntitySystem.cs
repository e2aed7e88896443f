// Stand-in for the engine's LogicSystemBrowsableAttribute (Engine.EntitySystem): the engine is the
// host program and is not rebuilt. It marks what the engine's logic editor may show.
using System;

namespace Engine.EntitySystem
{
	[AttributeUsage( AttributeTargets.All )]
	public class LogicSystemBrowsableAttribute : Attribute
	{
		public LogicSystemBrowsableAttribute( bool browsable ) { Browsable = browsable; }

		public bool Browsable { get; private set; }
	}
}
