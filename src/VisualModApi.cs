/*
 * Resolves optional mods' types and reads their fields by name through reflection, caching both
 * lookups in static dictionaries. Callers get null instead of an exception when an assembly, type,
 * field or instance is missing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace AlleTra
{
	// Cached, null-tolerant reflection lookups for optional visual mods.
	internal static class VisualModApi
	{
		internal const BindingFlags Instance = BindingFlags.Public | BindingFlags.NonPublic |
			BindingFlags.Instance;
		internal const BindingFlags Static = BindingFlags.Public | BindingFlags.NonPublic |
			BindingFlags.Static;
		private static readonly Dictionary<string, Type> Types
			= new Dictionary<string, Type>(StringComparer.Ordinal);
		private static readonly Dictionary<Type, Dictionary<string, FieldInfo>> Fields
			= new Dictionary<Type, Dictionary<string, FieldInfo>>();
		internal static Type FindType(string assemblyName, string fullName)
		{
			Type type;
			// The cache is keyed by full type name only, and a null result is stored too, so a
			// type not found once is not searched for again.
			if (Types.TryGetValue(fullName, out type)) return type;
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				// Only the first loaded assembly whose simple name matches, ignoring case, is
				// searched.
				if (!string.Equals(assembly.GetName().Name, assemblyName,
						StringComparison.OrdinalIgnoreCase)) continue;
				type = assembly.GetType(fullName, false);
				break;
			}
			Types[fullName] = type;
			return type;
		}

		internal static object Read(object instance, string field)
		{
			if (instance == null) return null;
			Type type = instance.GetType();
			Dictionary<string, FieldInfo> byName;
			if (!Fields.TryGetValue(type, out byName))
			{
				byName = new Dictionary<string, FieldInfo>(StringComparer.Ordinal);
				Fields.Add(type, byName);
			}
			FieldInfo info;
			// Walk the type hierarchy once per field name and cache the result, including a miss,
			// so absent optional fields are not looked up again on every frame.
			if (!byName.TryGetValue(field, out info))
			{
				// DeclaredOnly at each level reaches private fields of base classes, which
				// GetField on the derived type does not return.
				for (Type candidate = type; candidate != null && info == null;
					candidate = candidate.BaseType)
				{
					info = candidate.GetField(field, Instance | BindingFlags.DeclaredOnly);
				}
				byName[field] = info;
			}
			// A missing field and a field holding null both yield null.
			return info == null ? null : info.GetValue(instance);
		}
	}
}
