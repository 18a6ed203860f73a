/*
 * Makes HockeyApp upload Android crash reports automatically and attaches the restored app log as
 * each report's description.
 */
using System;
using EltaTo.Managers;
using HockeyApp.Android;

namespace EltaTo.Droid
{
	public class CustomCrashListener : CrashManagerListener
	{
		public override bool ShouldAutoUploadCrashes()
		{
			return true;
		}

		public override string Description
		{
			get
			{
				try
				{
					LogManager.Current.RestoreLog();

					return LogManager.Current.ToString();
				}
				catch (Exception)
				{
					// Any failure while restoring or reading the log still yields a description.
					return "Unable to retrieve logs";
				}
			}
		}
	}
}
