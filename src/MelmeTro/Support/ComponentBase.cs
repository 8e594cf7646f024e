using System;

namespace MelmeTro.Support
{
	/// <summary>
	/// Base of the archive components: the owner object, disposal state and named options.
	/// </summary>
	internal abstract class ComponentBase
	{
		protected internal object Owner;

		// true once disposed
		protected internal bool Disposed = false;

		private bool guiAvailable = false;

		public ComponentBase(object owner)
		{
			Owner = owner;
		}

		public virtual void Dispose(bool disposing)
		{
			Disposed = true;
		}

		/// <summary>
		/// Sets ("name=value") or queries ("name") one option; options are matched by
		/// HandleProperty in the subclasses.
		/// </summary>
		public string Config(string setting)
		{
			return HandleProperty(new PropertySet(setting));
		}

		protected internal virtual string HandleProperty(PropertySet property)
		{
			throw new ArchiveException(100, "Unknown setting: " + property.GetName());
		}

		// The component calls these hooks at start-up and for each buffer; a component without a
		// message loop has nothing to do in them.
		protected internal void OnStartup(int value)
		{
		}

		public void UpdateProgress(int value)
		{
		}

		public bool IsGuiAvailable()
		{
			return guiAvailable;
		}

		public void SetGuiAvailable(bool value)
		{
			guiAvailable = value;
		}
	}

	/// <summary>
	/// One option setting: "name=value" sets, "name" alone queries. An index in the name, as in
	/// "Files[2].CompressionLevel", is taken out and returned by GetIndex.
	/// </summary>
	internal sealed class PropertySet
	{
		private readonly string name;
		private readonly string value;
		private readonly int index;

		public PropertySet(string setting)
		{
			int equals = setting.IndexOf('=');
			name = (equals < 0 ? setting : setting.Substring(0, equals)).Trim();
			value = equals < 0 ? null : setting.Substring(equals + 1);
			int open = name.IndexOf('[');
			int close = name.IndexOf(']');
			if(open >= 0 && close > open)
			{
				index = int.Parse(name.Substring(open + 1, close - open - 1));
				name = name.Remove(open, close - open + 1);
			}
		}

		public string GetName() { return name; }

		public bool Matches(string other)
		{
			return string.Equals(name, other, StringComparison.OrdinalIgnoreCase);
		}

		public bool IsQuery()
		{
			return value == null;
		}

		public string GetString()
		{
			return value;
		}

		public bool GetBool()
		{
			string text = value.Trim();
			return text.Equals("true", StringComparison.OrdinalIgnoreCase) || text == "1";
		}

		public int GetInt()
		{
			return int.Parse(value.Trim());
		}

		public long GetLong()
		{
			return long.Parse(value.Trim());
		}

		public int GetIndex()
		{
			return index;
		}
	}
}
