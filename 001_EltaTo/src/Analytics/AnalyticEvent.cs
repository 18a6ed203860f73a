/*
 * Turns a fixed set of tracked user actions into category, action and label strings for analytics
 * reporting. A caller picks a Category member, and Init's switch maps it to one of the
 * EventCategory names plus an action text, then stores the caller's label alongside. Value stays
 * null unless it is set afterwards through its setter. ToString joins the four parts with colons.
 */
using System;

namespace EltaTo.Analytics
{
	/// <summary>
	/// Analytic event.
	/// </summary>
	public class AnalyticEvent
	{
		#region Structures

		/// <summary>
		/// Event category.
		/// </summary>
		public enum Category{
			/// <summary>
			/// Member values follow declaration order, not grouping, so inserting a member anywhere
			/// but the end changes the numeric value of every later member; Init's switch maps by
			/// member, so its strings are unaffected.
			/// </summary>
			TopBar_Home,
			TopBar_Settings,
			Navigation_Back,
			Navigation_Edit,
			More_Refresh,
			More_Print,
			More_Share,
			Search_Entered,
			Search_Selected,
			Profile_PreferPro,
			Profile_KeepLoggedIn,
			Profile_SecureApp,
			Profile_SecureBackgrounScreen,
			Profile_SearchHistory,
			Profile_ShareStats,
			Profile_ClearHistory,
			SignIn,
			SignOut,
			Tile,
			Load_Offline_Ignore,
			Load_Offline,
			Load_Cache,
			TopBar_Upgrade,
			Upgrade_Purchase,
			Upgrade_Consume,
			Upgrade_Restore,
			Upgrade_Purchase_Success,
			Load_Browser,
			Warning_Memory,
			Profile_Notifiable,
			Notifications_Remote,
			Notifications_Local,
			Profile_Notification_Settings,
			Rate_App_Enjoy,
			Rate_App_Review,
			Rate_App_Feedback,
			Search_Pharmacy_Entered,
			Search_Pharmacy_Location
		}

		/// <summary>
		/// Event category.
		/// </summary>
		public struct EventCategory{
			/// <summary>
			/// Each getter returns the same fixed text on every call; these are the CategoryName
			/// values Init assigns, so changing one changes the category reported for every event
			/// in that group.
			/// </summary>
			public static string TopBar {
				get {
					return "Top Bar";
				}
			}

			public static string Navigation{
				get{
					return "Navigation";
				}
			}

			public static string More{
				get{
					return "More";
				}
			}

			public static string Search {
				get {
					return "Search";
				}
			}

			public static string SearchPharmacy {
				get {
					return "Search Pharmacy";
				}
			}

			public static string HealthCareProfessional {
				get {
					return "HCP";
				}
			}

			public static string SignIn {
				get {
					return "Sign In";
				}
			}

			public static string SignOut {
				get {
					return "Sign Out";
				}
			}

			public static string Profile {
				get {
					return "Profile";
				}
			}

			public static string Tile {
				get {
					return "Tile";
				}
			}

			public static string Load {
				get {
					return "Load";
				}
			}

			public static string Upgrade {
				get {
					return "Upgrade";
				}
			}

			public static string Warning{
				get {
					return "Warning";
				}
			}

			public static string Notification{
				get {
					return "Notification";
				}
			}

			public static string Rate{
				get {
					return "Rate";
				}
			}
		}


		#endregion

		#region Construction / Destruction

		/// <summary>
		/// Leaves CategoryName, Action, Label and Value all null until Init or the setters fill
		/// them; ToString on such an instance yields ":::".
		/// </summary>
		public AnalyticEvent ()
		{
		}

		/// <summary>
		/// Passes an empty label rather than null, so Label ends up as an empty string.
		/// </summary>
		public AnalyticEvent(Category category){
			Init (category,"");
		}

		public AnalyticEvent(Category category, string label){
			Init (category, label);
		}

		/// <summary>
		/// Can be called again on an existing instance: it overwrites CategoryName, Action and
		/// Label but leaves Value as it was.
		/// </summary>
		public void Init(Category category, string label){
			// Every declared Category member has a case, but there is no default, so a value cast
			// from an integer outside the enum leaves CategoryName and Action at their previous
			// values (null on a fresh instance).
			switch (category) {
			case Category.TopBar_Home:
				CategoryName = EventCategory.TopBar;
				Action = "Home";
				break;

			case Category.TopBar_Settings:
				CategoryName = EventCategory.TopBar;
				Action = "Settings";
				break;

			case Category.TopBar_Upgrade:
				CategoryName = EventCategory.TopBar;
				Action = "Upgrade";
				break;

			case Category.Navigation_Back:
				CategoryName = EventCategory.Navigation;
				Action = "Back To";
				break;

			case Category.Navigation_Edit:
				CategoryName = EventCategory.Navigation;
				Action = "Edit";
				break;

			case Category.More_Refresh:
				CategoryName = EventCategory.More;
				Action = "Refresh";
				break;

			case Category.More_Print:
				CategoryName = EventCategory.More;
				Action = "Print";
				break;

			case Category.More_Share:
				CategoryName = EventCategory.More;
				Action = "Share";
				break;

			case Category.Search_Entered:
				CategoryName = EventCategory.Search;
				Action = "Entered";
				break;

			case Category.Search_Selected:
				CategoryName = EventCategory.Search;
				Action = "Selected";
				break;
			// Shares the action text "Entered" with Search_Entered, so only the category name
			// ("Search" versus "Search Pharmacy") tells the two apart.
			case Category.Search_Pharmacy_Entered:
				CategoryName = EventCategory.SearchPharmacy;
				Action = "Entered";
				break;

			case Category.Search_Pharmacy_Location:
				CategoryName = EventCategory.SearchPharmacy;
				Action = "Location";
				break;

			case Category.Profile_PreferPro:
				CategoryName = EventCategory.Profile;
				Action = "Prefer Pro Content";
				break;

			case Category.Profile_KeepLoggedIn:
				CategoryName = EventCategory.Profile;
				Action = "Keep me logged in";
				break;

			case Category.Profile_SecureApp:
				CategoryName = EventCategory.Profile;
				Action = "Pin Protection";
				break;

			case Category.Profile_SecureBackgrounScreen:
				CategoryName = EventCategory.Profile;
				Action = "Secure Background SCreen";
				break;

			case Category.Profile_SearchHistory:
				CategoryName = EventCategory.Profile;
				Action = "Search History";
				break;

			case Category.Profile_ShareStats:
				CategoryName = EventCategory.Profile;
				Action = "Share Statistics";
				break;

			case Category.Profile_ClearHistory:
				CategoryName = EventCategory.Profile;
				Action = "Clear History";
				break;

			// Both members fall through to identical category and action strings, so reports can
			// only separate them by label.
			case Category.Profile_Notifiable:
			case Category.Profile_Notification_Settings:
				CategoryName = EventCategory.Profile;
				Action = "Notifications";
				break;

			case Category.Notifications_Local:
				CategoryName = EventCategory.Notification;
				Action = "Local Notification";
				break;

			case Category.Notifications_Remote:
				CategoryName = EventCategory.Notification;
				Action = "Remote Notification";
				break;

			// These three events carry no action; Action is set to an empty string, so ToString
			// still emits every separator, e.g. SignIn with label "" gives "Sign In:::".
			case Category.SignIn:
				CategoryName = EventCategory.SignIn;
				Action = "";
				break;

			case Category.SignOut:
				CategoryName = EventCategory.SignOut;
				Action = "";
				break;

			case Category.Tile:
				CategoryName = EventCategory.Tile;
				Action = "";
				break;

			case Category.Load_Cache:
				CategoryName = EventCategory.Load;
				Action = "Cache";
				break;

			case Category.Load_Offline:
				CategoryName = EventCategory.Load;
				Action = "Offline";
				break;

			case Category.Load_Offline_Ignore:
				CategoryName = EventCategory.Load;
				Action = "Offline Ignore";
				break;

			case Category.Upgrade_Purchase:
				CategoryName = EventCategory.Upgrade;
				Action = "Purchase";
				break;

			case Category.Upgrade_Consume:
				CategoryName = EventCategory.Upgrade;
				Action = "Consume";
				break;

			case Category.Upgrade_Purchase_Success:
				CategoryName = EventCategory.Upgrade;
				Action = "Purchase success";
				break;

			case Category.Upgrade_Restore:
				CategoryName = EventCategory.Upgrade;
				Action = "Restore";
				break;

			case Category.Load_Browser:
				CategoryName = EventCategory.Load;
				Action = "Browser Popout";
				break;

			case Category.Warning_Memory:
				CategoryName = EventCategory.Warning;
				Action = "Low Memory";
				break;

			case Category.Rate_App_Enjoy:
				CategoryName = EventCategory.Rate;
				Action = "Enjoy App";
				break;

			case Category.Rate_App_Feedback:
				CategoryName = EventCategory.Rate;
				Action = "App Feedback";
				break;

			case Category.Rate_App_Review:
				CategoryName = EventCategory.Rate;
				Action = "Review App";
				break;
			}

			// Runs whether or not a case matched, so the label is always replaced, including with
			// null if null is passed.
			Label = label;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the name of the category.
		/// </summary>
		/// <value>The name of the category.</value>
		public string CategoryName {
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the action.
		/// </summary>
		/// <value>The action.</value>
		public string Action {
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the label.
		/// </summary>
		/// <value>The label.</value>
		public string Label {
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the value.
		/// </summary>
		/// <value>The value.</value>
		public long? Value {
			// Nullable so an unset value prints as nothing in ToString; no constructor and not
			// Init assigns it.
			get;
			set;
		}

		#endregion

		#region Public Methods

		public override string ToString ()
		{
			// Null parts format as empty text, e.g. TopBar_Home with label "x" and Value 5 gives
			// "Top Bar:Home:x:5", and with Value unset "Top Bar:Home:x:".
			return string.Format ("{0}:{1}:{2}:{3}", CategoryName,Action,Label,Value);
		}

		#endregion
	}
}
