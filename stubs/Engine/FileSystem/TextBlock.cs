// Stand-in for the engine's TextBlock (Engine.FileSystem) with its text reader and writer: the engine is
// the host program and is not rebuilt. A block has a name, optional data, ordered attributes and child
// blocks. Text form, one item a line ("//" starts a comment line):
//   name data
//   {
//   	attribute = value
//   	child
//   	{
//   	}
//   }
using System;
using System.Collections.Generic;
using System.Text;

namespace Engine.FileSystem
{
	public class TextBlock
	{
		string name = "";
		string data = "";
		TextBlock parent;
		List<TextBlock> children = new List<TextBlock>();
		List<KeyValuePair<string, string>> attributes = new List<KeyValuePair<string, string>>();

		public string Name { get { return name; } set { name = value ?? ""; } }
		public string Data { get { return data; } set { data = value ?? ""; } }
		public TextBlock Parent { get { return parent; } }
		public IList<TextBlock> Children { get { return children.AsReadOnly(); } }

		public TextBlock FindChild( string name )
		{
			return children.Find( c => c.name == name );
		}

		public TextBlock AddChild( string name, string data = "" )
		{
			TextBlock child = new TextBlock();
			child.Name = name;
			child.Data = data;
			child.parent = this;
			children.Add( child );
			return child;
		}

		public bool IsAttributeExist( string name ) { return attributes.FindIndex( a => a.Key == name ) != -1; }

		/// <summary>The value, or "" where the attribute is missing.</summary>
		public string GetAttribute( string name )
		{
			int index = attributes.FindIndex( a => a.Key == name );
			return index != -1 ? attributes[ index ].Value : "";
		}

		/// <summary>Replaces the value in place, or adds the attribute at the end.</summary>
		public void SetAttribute( string name, string value )
		{
			var pair = new KeyValuePair<string, string>( name, value ?? "" );
			int index = attributes.FindIndex( a => a.Key == name );
			if( index != -1 )
				attributes[ index ] = pair;
			else
				attributes.Add( pair );
		}

		/// <summary>Reads the text into an unnamed root block; null and the error where it is malformed.</summary>
		public static TextBlock Parse( string text, out string error )
		{
			TextBlock root = new TextBlock();
			TextBlock current = root, opened = null;
			string[] lines = text.Replace( "\r", "" ).Split( '\n' );
			for( int n = 0; n < lines.Length; n++ )
			{
				string line = lines[ n ].Trim();
				if( line == "" || line.StartsWith( "//" ) )
					continue;
				error = null;
				if( line == "{" )
				{
					if( opened == null )
						error = "\"{\" without a block name";
					current = opened;
					opened = null;
				}
				else if( opened != null )
					error = "\"{\" expected";
				else if( line == "}" )
				{
					if( current == root )
						error = "\"}\" without a block";
					current = current.parent;
				}
				else if( line.Contains( "=" ) )
				{
					int eq = line.IndexOf( '=' );
					current.SetAttribute( line.Substring( 0, eq ).Trim(), line.Substring( eq + 1 ).Trim() );
				}
				else
				{
					int space = line.IndexOfAny( new char[] { ' ', '\t' } );
					opened = space == -1 ? current.AddChild( line ) : current.AddChild( line.Substring( 0, space ), line.Substring( space + 1 ).Trim() );
				}
				if( error != null )
				{
					error = string.Format( "Line {0}: {1}.", n + 1, error );
					return null;
				}
			}
			error = current != root || opened != null ? "Unexpected end of text: \"}\" expected." : null;
			return error == null ? root : null;
		}

		/// <summary>Writes the attributes and children in the form Parse reads (the root's own name aside).</summary>
		public string DumpToString()
		{
			StringBuilder builder = new StringBuilder();
			DumpContents( builder, "" );
			return builder.ToString();
		}

		void DumpContents( StringBuilder builder, string indent )
		{
			foreach( var attribute in attributes )
				builder.AppendFormat( "{0}{1} = {2}\n", indent, attribute.Key, attribute.Value );
			foreach( TextBlock child in children )
			{
				builder.Append( indent + child.name + ( child.data != "" ? " " + child.data : "" ) + "\n" );
				builder.Append( indent + "{\n" );
				child.DumpContents( builder, indent + "\t" );
				builder.Append( indent + "}\n" );
			}
		}
	}
}
