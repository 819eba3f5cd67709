using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Dratavo.FenlaLia.Common
{
	/// <summary>
	/// Binds only the types a downloaded feed holds: this library's own types, enums, primitives, strings and
	/// lists of them. Any other type in the stream stops the deserialization before it is created.
	/// </summary>
	public class CFeedSerializationBinder : SerializationBinder
	{
		public override Type BindToType(string assemblyName, string typeName)
		{
			Type type = Type.GetType(typeName + ", " + assemblyName, true);
			if (!IsFeedType(type))
				throw new SerializationException("A feed may not hold the type " + type.FullName);
			return type;
		}

		private static bool IsFeedType(Type type)
		{
			if (type.IsGenericType)
				return type.GetGenericTypeDefinition() == typeof(List<>) && type.GetGenericArguments().All(IsFeedType);
			return type.Assembly == typeof(CFeedSerializationBinder).Assembly || type.IsEnum || type.IsPrimitive || type == typeof(string);
		}
	}
}
