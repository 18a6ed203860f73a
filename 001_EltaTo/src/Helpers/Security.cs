/*
 * Concatenates entries of values in the order given by keys, which are used as indexes, and
 * returns null when the array lengths differ.
 */
using System;
namespace EltaTo.Helpers
{
	public static class Security
	{
		public static String Unify(String[] values, Int32[] keys)
		{
			if(keys.Length != values.Length)
			{
				return null;
			}

			var builder = new System.Text.StringBuilder();
			foreach (var k in keys)
			{
				builder.Append(values[k]);
			}
			return builder.ToString();

		}
	}
}
