using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using NLog;

namespace Flashback.Application
{
	/// <summary>
	/// Mono actually may require this binder (tested with 4.0.1)
	/// Otherwise in some cases (not reproduced everytime):
	/// "Failed to deserialize collection: Can't find type 'SynchronizationState'" 
	/// "Failed to deserialize object Flashback.Entities.Repository"
	/// </summary>
	public class ShortTypeBinder : SerializationBinder
	{
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		private static readonly List<string> assemblies = new List<string>{
			"Flashback.Entities",
			"Flashback.Contexts",
            "Flashback.Application",
			"Flamory",
		};
		private static readonly Dictionary<string,Type> knownTypes = new Dictionary<string, Type>();
		static ShortTypeBinder()
		{
			foreach(var assemblyName in assemblies)
			{
				try 
				{
					var types = Assembly.Load(assemblyName).GetTypes();
					foreach(var type in types)
					{
						// A short name found in a later assembly replaces an earlier one, so list
						// order decides which type wins on duplicates.
						knownTypes[type.Name] = type;
					}
				}
				catch(Exception ex) 
				{
					// A failing assembly drops only its own types; the rest still register.
					Log.Debug(ex, "Faile to load binded types");
				}
			}
		}
		private ShortTypeBinder()
		{
		}
		
		private static ShortTypeBinder instance = null;
		public static ShortTypeBinder Instance
		{
			get { return instance ?? (instance = new ShortTypeBinder()); }
		}

		public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
		{
			// With no assembly name written, loading skips Type.GetType and resolves only through
			// knownTypes.
			assemblyName = null; // loose binding - type must lookup into specific assembly
			typeName = serializedType.Name; // short name required - not full.path.typename
		}

		public override Type BindToType(string assemblyName, string typeName)
		{
			if(!String.IsNullOrEmpty(assemblyName) && !String.IsNullOrEmpty(typeName))
			{
				try
				{
					// Unresolvable or malformed names fall through to the short-name lookup.
					var type = Type.GetType(typeName+", "+assemblyName);
					if(type != null)
						return type;
				}
				catch(Exception)
				{
				}
			}
			// Throws KeyNotFoundException when no loaded assembly defines this short name.
			return knownTypes[typeName];
		}
	}
}
