#pragma warning disable 1591

namespace EltaTo.Droid {
	
	
	/// <summary>
	///  AAPT generated file with resources
	/// </summary>
	public partial class Resource {
		
		public partial class Attribute {
			
			static Attribute() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Attribute() {
			}
		}
		
		public partial class Animation {
			
			// aapt resource value: 0x7f010000
			public const int abc_slide_in_bottom = 2130771968;
			
			// aapt resource value: 0x7f010001
			public const int abc_slide_out_top = 2130771969;
			
			// aapt resource value: 0x7f010002
			public const int left_in = 2130771970;
			
			// aapt resource value: 0x7f010003
			public const int left_out = 2130771971;
			
			// aapt resource value: 0x7f010004
			public const int remain = 2130771972;
			
			// aapt resource value: 0x7f010005
			public const int right_in = 2130771973;
			
			// aapt resource value: 0x7f010006
			public const int right_out = 2130771974;
			
			// aapt resource value: 0x7f010007
			public const int slide_in_right = 2130771975;
			
			// aapt resource value: 0x7f010008
			public const int slide_out_left = 2130771976;
			
			// aapt resource value: 0x7f010009
			public const int slide_out_right = 2130771977;
			
			static Animation() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Animation() {
			}
		}
		
		public partial class Color {
			
			// aapt resource value: 0x7f060000
			public const int _3877HRed = 2131099648;
			
			// aapt resource value: 0x7f060001
			public const int material_red = 2131099649;
		}
		
		public partial class Drawable {
			
			// aapt resource value: 0x7f080000
			public const int back_btn_ico_state = 2131230720;
			
			// aapt resource value: 0x7f080001
			public const int cursor = 2131230721;
			
			// aapt resource value: 0x7f080002
			public const int ddcnotify = 2131230722;
			
			// aapt resource value: 0x7f080003
			public const int ic_close = 2131230723;
			
			// aapt resource value: 0x7f080004
			public const int map_max = 2131230724;
			
			// aapt resource value: 0x7f080005
			public const int map_min = 2131230725;
			
			// aapt resource value: 0x7f080006
			public const int search_location = 2131230726;
			
			static Drawable() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Drawable() {
			}
		}
		
		public partial class Id {
			
			// aapt resource value: 0x7f0b0000
			public const int AboutDiscountCardLayout = 2131427328;
			
			// aapt resource value: 0x7f0b0001
			public const int AboutDiscountCardView = 2131427329;
			
			// aapt resource value: 0x7f0b0002
			public const int address = 2131427330;
			
			// aapt resource value: 0x7f0b0003
			public const int btnBuy = 2131427331;
			
			// aapt resource value: 0x7f0b0004
			public const int btnCancel = 2131427332;
			
			// aapt resource value: 0x7f0b0005
			public const int btnUnlock = 2131427333;
			
			// aapt resource value: 0x7f0b0006
			public const int ButtonFindLocation = 2131427334;
			
			// aapt resource value: 0x7f0b0007
			public const int ButtonMapMinMax = 2131427335;
			
			// aapt resource value: 0x7f0b0008
			public const int closeActivitySwitch = 2131427336;
			
			// aapt resource value: 0x7f0b0009
			public const int CollapseCard = 2131427337;
			
			// aapt resource value: 0x7f0b000a
			public const int description = 2131427338;
			
			// aapt resource value: 0x7f0b000b
			public const int direction = 2131427339;
			
			// aapt resource value: 0x7f0b000c
			public const int DiscountCardLandingLayout = 2131427340;
			
			// aapt resource value: 0x7f0b000d
			public const int distance = 2131427341;
			
			// aapt resource value: 0x7f0b000e
			public const int ExpandCard = 2131427342;
			
			// aapt resource value: 0x7f0b000f
			public const int ExpandDCardMapButton = 2131427343;
			
			// aapt resource value: 0x7f0b0010
			public const int FindLocation = 2131427344;
			
			// aapt resource value: 0x7f0b0011
			public const int FindPharmacyText = 2131427345;
			
			// aapt resource value: 0x7f0b0012
			public const int FindZipText = 2131427346;
			
			// aapt resource value: 0x7f0b0013
			public const int FindZipTextMap = 2131427347;
			
			// aapt resource value: 0x7f0b0014
			public const int header = 2131427348;
			
			// aapt resource value: 0x7f0b0015
			public const int label = 2131427349;
			
			// aapt resource value: 0x7f0b0016
			public const int lockMessage = 2131427350;
			
			// aapt resource value: 0x7f0b0017
			public const int MapBottomLayout = 2131427351;
			
			// aapt resource value: 0x7f0b0018
			public const int MapLayout = 2131427352;
			
			// aapt resource value: 0x7f0b0019
			public const int MapTopLayout = 2131427353;
			
			// aapt resource value: 0x7f0b001a
			public const int MapView = 2131427354;
			
			// aapt resource value: 0x7f0b001b
			public const int menu_back = 2131427355;
			
			// aapt resource value: 0x7f0b001c
			public const int menu_forward = 2131427356;
			
			// aapt resource value: 0x7f0b001d
			public const int menu_print = 2131427357;
			
			// aapt resource value: 0x7f0b001e
			public const int menu_refresh = 2131427358;
			
			// aapt resource value: 0x7f0b001f
			public const int menu_settings = 2131427359;
			
			// aapt resource value: 0x7f0b0020
			public const int menu_share = 2131427360;
			
			// aapt resource value: 0x7f0b0021
			public const int menuSettings = 2131427361;
			
			// aapt resource value: 0x7f0b0022
			public const int mtoolbar = 2131427362;
			
			// aapt resource value: 0x7f0b0023
			public const int name = 2131427363;
			
			// aapt resource value: 0x7f0b0024
			public const int PharmacyListView = 2131427364;
			
			// aapt resource value: 0x7f0b0025
			public const int phone = 2131427365;
			
			// aapt resource value: 0x7f0b0026
			public const int pinText = 2131427366;
			
			// aapt resource value: 0x7f0b0027
			public const int PrintDiscountCard = 2131427367;
			
			// aapt resource value: 0x7f0b0028
			public const int progressBar = 2131427368;
			
			// aapt resource value: 0x7f0b0029
			public const int searchSpinner = 2131427369;
			
			// aapt resource value: 0x7f0b002a
			public const int searchText = 2131427370;
			
			// aapt resource value: 0x7f0b002b
			public const int settingsList = 2131427371;
			
			// aapt resource value: 0x7f0b002c
			public const int Spinner = 2131427372;
			
			// aapt resource value: 0x7f0b002d
			public const int TileDescription = 2131427373;
			
			// aapt resource value: 0x7f0b002e
			public const int TileImage = 2131427374;
			
			// aapt resource value: 0x7f0b002f
			public const int TileNewIcon = 2131427375;
			
			// aapt resource value: 0x7f0b0030
			public const int tilesGrid = 2131427376;
			
			// aapt resource value: 0x7f0b0031
			public const int title = 2131427377;
			
			// aapt resource value: 0x7f0b0032
			public const int toolbar = 2131427378;
			
			// aapt resource value: 0x7f0b0033
			public const int txtHeaderLabel = 2131427379;
			
			// aapt resource value: 0x7f0b0034
			public const int txtLabel = 2131427380;
			
			// aapt resource value: 0x7f0b0035
			public const int txtSubTitleLabel = 2131427381;
			
			// aapt resource value: 0x7f0b0036
			public const int upgradeList = 2131427382;
			
			// aapt resource value: 0x7f0b0037
			public const int Value = 2131427383;
			
			// aapt resource value: 0x7f0b0038
			public const int webviewContainer = 2131427384;
			
			static Id() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Id() {
			}
		}
		
		public partial class Layout {
			
			// aapt resource value: 0x7f0e0000
			public const int CellPharmacyResult = 2131623936;
			
			// aapt resource value: 0x7f0e0001
			public const int CellPharmacyStatus = 2131623937;
			
			// aapt resource value: 0x7f0e0002
			public const int CellProduct = 2131623938;
			
			// aapt resource value: 0x7f0e0003
			public const int CellUpgradeBasic = 2131623939;
			
			// aapt resource value: 0x7f0e0004
			public const int CellUpgradeHeader = 2131623940;
			
			// aapt resource value: 0x7f0e0005
			public const int DiscountCardView = 2131623941;
			
			// aapt resource value: 0x7f0e0006
			public const int SearchHeader = 2131623942;
			
			// aapt resource value: 0x7f0e0007
			public const int SearchResult = 2131623943;
			
			// aapt resource value: 0x7f0e0008
			public const int WebActivity = 2131623944;
			
			// aapt resource value: 0x7f0e0009
			public const int list_tile = 2131623945;
			
			// aapt resource value: 0x7f0e000a
			public const int lockview = 2131623946;
			
			// aapt resource value: 0x7f0e000b
			public const int main = 2131623947;
			
			// aapt resource value: 0x7f0e000c
			public const int section_header = 2131623948;
			
			// aapt resource value: 0x7f0e000d
			public const int section_header_basic = 2131623949;
			
			// aapt resource value: 0x7f0e000e
			public const int section_link = 2131623950;
			
			// aapt resource value: 0x7f0e000f
			public const int section_switch = 2131623951;
			
			// aapt resource value: 0x7f0e0010
			public const int section_text = 2131623952;
			
			// aapt resource value: 0x7f0e0011
			public const int settingsview = 2131623953;
			
			// aapt resource value: 0x7f0e0012
			public const int upgradeview = 2131623954;
			
			static Layout() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Layout() {
			}
		}
		
		public partial class Menu {
			
			// aapt resource value: 0x7f0f0000
			public const int home_options = 2131689472;
			
			// aapt resource value: 0x7f0f0001
			public const int web_options = 2131689473;
			
			static Menu() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Menu() {
			}
		}
		
		public partial class Raw {
			
			// aapt resource value: 0x7f120000
			public const int MapStyle = 2131886080;
			
			static Raw() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Raw() {
			}
		}
		
		public partial class String {
			
			// aapt resource value: 0x7f140000
			public const int app_name = 2132017152;
			
			// aapt resource value: 0x7f140001
			public const int back = 2132017153;
			
			// aapt resource value: 0x7f140002
			public const int btn_Ok = 2132017154;
			
			// aapt resource value: 0x7f140003
			public const int cancel = 2132017155;
			
			// aapt resource value: 0x7f140004
			public const int cannotSendEmailAlertViewMessage = 2132017156;
			
			// aapt resource value: 0x7f140005
			public const int cannotSendEmailAlertViewTitle = 2132017157;
			
			// aapt resource value: 0x7f140006
			public const int close = 2132017158;
			
			// aapt resource value: 0x7f140007
			public const int directions = 2132017159;
			
			// aapt resource value: 0x7f140008
			public const int DisableLockConfirm = 2132017160;
			
			// aapt resource value: 0x7f140009
			public const int DisableLockConfirmMessage = 2132017161;
			
			// aapt resource value: 0x7f14000a
			public const int EmailNoAppError_Description = 2132017162;
			
			// aapt resource value: 0x7f14000b
			public const int EmailNoAppError_Title = 2132017163;
			
			// aapt resource value: 0x7f14000c
			public const int findPharmacy = 2132017164;
			
			// aapt resource value: 0x7f14000d
			public const int forward = 2132017165;
			
			// aapt resource value: 0x7f14000e
			public const int historyCleared = 2132017166;
			
			// aapt resource value: 0x7f14000f
			public const int loginOff = 2132017167;
			
			// aapt resource value: 0x7f140010
			public const int loginRequired = 2132017168;
			
			// aapt resource value: 0x7f140011
			public const int loginToGalmerex = 2132017169;
			
			// aapt resource value: 0x7f140012
			public const int logRestriction = 2132017170;
			
			// aapt resource value: 0x7f140013
			public const int logsNotSent = 2132017171;
			
			// aapt resource value: 0x7f140014
			public const int logsSent = 2132017172;
			
			// aapt resource value: 0x7f140015
			public const int notPermitted = 2132017173;
			
			// aapt resource value: 0x7f140016
			public const int ok = 2132017174;
			
			// aapt resource value: 0x7f140017
			public const int pinEnter = 2132017175;
			
			// aapt resource value: 0x7f140018
			public const int pinInvalid = 2132017176;
			
			// aapt resource value: 0x7f140019
			public const int pinNew = 2132017177;
			
			// aapt resource value: 0x7f14001a
			public const int pinWrong = 2132017178;
			
			// aapt resource value: 0x7f14001b
			public const int print = 2132017179;
			
			// aapt resource value: 0x7f14001c
			public const int printCard = 2132017180;
			
			// aapt resource value: 0x7f14001d
			public const int refresh = 2132017181;
			
			// aapt resource value: 0x7f14001e
			public const int restartRequired = 2132017182;
			
			// aapt resource value: 0x7f14001f
			public const int searchHint = 2132017183;
			
			// aapt resource value: 0x7f140020
			public const int sendingLogs = 2132017184;
			
			// aapt resource value: 0x7f140021
			public const int sendLogs = 2132017185;
			
			// aapt resource value: 0x7f140022
			public const int settings = 2132017186;
			
			// aapt resource value: 0x7f140023
			public const int share = 2132017187;
			
			// aapt resource value: 0x7f140024
			public const int showCard = 2132017188;
			
			// aapt resource value: 0x7f140025
			public const int upgradeError = 2132017189;
			
			// aapt resource value: 0x7f140026
			public const int useLocation = 2132017190;
			
			// aapt resource value: 0x7f140027
			public const int yourMessage = 2132017191;
			
			// aapt resource value: 0x7f140028
			public const int zipHint = 2132017192;
			
			static String() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private String() {
			}
		}
		
		public partial class Boolean {
			
			// aapt resource value: 0x7f050000
			public const int abc_action_bar_embed_tabs = 2130968576;
			
			// aapt resource value: 0x7f050001
			public const int abc_config_actionMenuItemAllCaps = 2130968577;
			
			// aapt resource value: 0x7f050002
			public const int enable_system_alarm_service_default = 2130968578;
			
			// aapt resource value: 0x7f050003
			public const int enable_system_foreground_service_default = 2130968579;
			
			// aapt resource value: 0x7f050004
			public const int enable_system_job_service_default = 2130968580;
			
			// aapt resource value: 0x7f050005
			public const int mtrl_btn_textappearance_all_caps = 2130968581;
			
			// aapt resource value: 0x7f050006
			public const int workmanager_test_configuration = 2130968582;
			
			static Boolean() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Boolean() {
			}
		}
	}
}
#pragma warning restore 1591
