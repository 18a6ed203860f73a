/*
 * Holds a caller-assigned delegate that builds analytics service instances.
 */
using System;
using EltaTo.Interfaces;

namespace EltaTo.Analytics
{
	public static class AnalyticsFactory
	{ 
		public static Func<IAnalyticsService> Create{get;set;}
	}
}
