namespace EltaTo.Analytics
{
	/// <summary>
	/// Analytic page.
	/// </summary>
	public struct AnalyticPage
	{
		#region Static Props

		/// <summary>
		/// Gets the report problem.
		/// </summary>
		/// <value>The report problem.</value>
		public static string ReportProblem{
			// Each property returns the fixed screen name used for tracking, so editing the text
			// changes the name recorded for that screen from then on.
			get{
				return "Report a problem";
			}
		}

		/// <summary>
		/// Gets the make suggestion.
		/// </summary>
		/// <value>The make suggestion.</value>
		public static string MakeSuggestion{
			get{
				return "Make a suggestion";
			}
		}

		/// <summary>
		/// Gets the rate the application.
		/// </summary>
		/// <value>The rate.</value>
		public static string Rate{
			get{
				return "Rate and/or Review";
			}
		}

		/// <summary>
		/// Gets the home.
		/// </summary>
		/// <value>The home.</value>
		public static string Home {
			get{
				return "Home";
			}
		}

		/// <summary>
		/// Gets the settings.
		/// </summary>
		/// <value>The settings.</value>
		public static string Settings {
			get{
				return "Settings";
			}
		}

		public static string Web {
			get {
				return "Web";
			}
		}

		#endregion

	}
}
