/*
 * Defines an empty marker attribute that can be applied only to classes.
 */
using System;

namespace Plugin.Sdk.Attributes
{
	[AttributeUsage(AttributeTargets.Class)]
	public class PrecreationAttribute : Attribute
	{
	}
}
