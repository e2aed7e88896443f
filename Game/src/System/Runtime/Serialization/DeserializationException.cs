/*
 * Declares a SystemException subtype whose only constructor takes no arguments.
 */
using System;

namespace System.Runtime.Serialization
{
	public class DeserializationException : SystemException
	{
		public DeserializationException() : base() { }
	}
}
