// Stand-in for the Android host (Mono.Android): Java.Util.UUID and Java.Lang.Integer.
using System;

namespace Java.Util
{
	public sealed class UUID : Java.Lang.Object
	{
		readonly Guid _value;

		public UUID(long mostSigBits, long leastSigBits)
		{
			var bytes = new byte[16];
			for (int i = 0; i < 8; i++)
			{
				bytes[i] = (byte)(mostSigBits >> (56 - 8 * i));
				bytes[8 + i] = (byte)(leastSigBits >> (56 - 8 * i));
			}
			_value = new Guid(bytes, true);
		}

		UUID(Guid value)
		{
			_value = value;
		}

		/// <summary>
		/// Guid.Parse also accepts braced or undashed forms, which Java's UUID.fromString rejects.
		/// </summary>
		public static UUID FromString(string name) => new UUID(Guid.Parse(name));

		public override string ToString() => _value.ToString();

		public override bool Equals(object obj) => obj is UUID other && other._value == _value;

		public override int GetHashCode() => _value.GetHashCode();
	}
}

namespace Java.Lang
{
	public sealed class Integer : Object
	{
		readonly int _value;

		public Integer(int value)
		{
			_value = value;
		}

		public int IntValue() => _value;
	}
}
