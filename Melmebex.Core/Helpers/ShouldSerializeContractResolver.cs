/*
 * A Json.NET contract resolver that leaves out null, empty or whitespace strings, DateTime values
 * equal to default, and collections that are null or empty. Each check is attached as a
 * ShouldSerialize predicate when a property contract is created. Instance is a shared resolver for
 * serializer settings.
 */
using System;
using System.Collections;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Melmebex.Core.Helpers
{
	public class ShouldSerializeContractResolver : DefaultContractResolver
	{
		public static readonly ShouldSerializeContractResolver Instance = new ShouldSerializeContractResolver();

		protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
		{
			var jProperty = base.CreateProperty(member, memberSerialization);

			// String is tested first because it also implements IEnumerable and would otherwise
			// take the collection branch.
			if (jProperty.PropertyType == typeof(string))
			{
				jProperty.ShouldSerialize =
					instance =>
					{
						var propValue = jProperty.ValueProvider.GetValue(instance) as string;
						return string.IsNullOrWhiteSpace(propValue) == false;
					};
			}
			else if (jProperty.PropertyType == typeof(DateTime))
			{
				jProperty.ShouldSerialize =
					instance =>
					{
						var propValue = Convert.ToDateTime(jProperty.ValueProvider.GetValue(instance));
						return propValue != default(DateTime);
					};
			}
			else if(typeof(IEnumerable).IsAssignableFrom(jProperty.PropertyType))
			{
				// The value is read again by reflection, looked up by member name on the
				// instance's runtime type. Only the first element is requested, so a non-empty
				// collection is not enumerated in full.
				if (member.MemberType == MemberTypes.Field)
					jProperty.ShouldSerialize =
						instance =>
						{
							var propValue = instance.GetType().GetField(member.Name).GetValue(instance) as IEnumerable;
							return propValue?.GetEnumerator().MoveNext() == true;
						};
				else if (member.MemberType == MemberTypes.Property)
					jProperty.ShouldSerialize =
						instance =>
						{
							var propValue = instance.GetType().GetProperty(member.Name).GetValue(instance, null) as IEnumerable;
							return propValue?.GetEnumerator().MoveNext() == true;
						};
			}

			return jProperty;
		}
	}
}
