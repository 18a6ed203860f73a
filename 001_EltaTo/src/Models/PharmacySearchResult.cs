/*
 * Wraps raw JSON search results as lazily parsed objects. PharmacySearchResult reads pharmacy
 * fields using key names from PharmacySearchResponse.SearchMapping, and SearchLocation reads fixed
 * latitude, longitude and radius keys. Each property parses its JSON value on first read and
 * caches it in a backing field. A setter replaces the cached value; for string properties, setting
 * null makes the next read go back to the JSON. The parameterless constructors start from an empty
 * JObject.
 */
using EltaTo.Extensions;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Linq;
using System.Net;

namespace EltaTo.Models
{
	public class PharmacySearchResult
	{
		private double? _distance;
		private string _address1;
		private string _address2;
		private string _city;
		private double? _latitude;
		private double? _longitude;
		private string _name;
		private string _phone;
		private string _state;
		private TextInfo _textInfo = new CultureInfo("en-US").TextInfo;
		private JObject _item;
		private string _zip;

		public PharmacySearchResult()
		{
			_item = new JObject();
		}

		public PharmacySearchResult(JObject item)
		{
			_item = item;
		}

		public string Name
		{
			get
			{
				if (_name == null)
				{
					_name = _item.GetProperty(PharmacySearchResponse.SearchMapping.Name)?.ToString();
				}
				return _name;
			}
			set
			{
				_name = value;
			}
		}

		public string Address
		{
			get
			{
				// Parts for which IsEmpty is true are dropped. Example: 1 Main St, an empty
				// Address2, Town, CA and 02134 give "1 Main St, " then a new line, then "Town, CA
				// 02134".
				string[] parts = { Address1, Address2, Environment.NewLine + City, State + " " + Zip };
				return string.Join(", ", parts.Where(s => !s.IsEmpty()));
			}
		}

		public string Address1
		{
			get
			{
				if (_address1 == null)
				{
					_address1 = _item.GetProperty(PharmacySearchResponse.SearchMapping.Address1)?.ToString();
				}
				return _address1;
			}
			set
			{
				_address1 = value;
			}
		}

		public string Address2
		{
			get
			{
				if (_address2 == null)
				{
					_address2 = _item.GetProperty(PharmacySearchResponse.SearchMapping.Address2)?.ToString();
				}
				return _address2;
			}
			set
			{
				_address2 = value;
			}
		}

		public string City
		{
			get
			{
				if (_city == null)
				{
					_city = _item.GetProperty(PharmacySearchResponse.SearchMapping.City)?.ToString();
				}
				return _city;
			}
			set
			{
				_city = value;
			}
		}

		public string State
		{
			get
			{
				if (_state == null)
				{
					_state = _item.GetProperty(PharmacySearchResponse.SearchMapping.State)?.ToString();
				}
				return _state;
			}
			set
			{
				_state = value;
			}
		}

		public string Zip
		{
			get
			{
				if (_zip == null)
				{
					var parsedZip = _item.GetProperty(PharmacySearchResponse.SearchMapping.Zip);
					// A missing key leaves null, so the next read looks again. A number is padded
					// to five digits, so 2134 becomes "02134".
					_zip = parsedZip == null ? null : parsedZip.ToInt().ToString("00000");
				}
				return _zip;
			}
			set
			{
				_zip = value;
			}
		}

		public string Phone
		{
			get
			{
				if (_phone == null)
				{
					try
					{
						// Parsed as a 64-bit integer and grouped 3-3-4: 5551234567 becomes "555
						// 123 4567". A missing value, or text containing dashes or spaces, makes
						// Parse throw, and "" is cached.
						_phone = string.Format("{0:### ### ####}", Int64.Parse(_item.GetProperty(PharmacySearchResponse.SearchMapping.Phone)?.ToString()));
					}
					catch (Exception)
					{
						_phone = "";
					}
				}
				return _phone;
			}
			set
			{
				_phone = value;
			}
		}

		public double Latitude
		{
			get
			{
				if (_latitude == null)
				{
					double latitude = 0;
					// Parsed with the current culture. A missing or unparseable value caches 0,
					// and the JSON is not read again.
					double.TryParse(_item.GetProperty(PharmacySearchResponse.SearchMapping.Latitude)?.ToString(), out latitude);
					_latitude = latitude;
				}
				return _latitude.Value;
			}
			set
			{
				_latitude = value;
			}
		}

		public double Longitude
		{
			get
			{
				if (_longitude == null)
				{
					double longitude = 0;
					double.TryParse(_item.GetProperty(PharmacySearchResponse.SearchMapping.Longitude)?.ToString(), out longitude);
					_longitude = longitude;
				}
				return _longitude.Value;
			}
			set
			{
				_longitude = value;
			}
		}

		public string GoogleGeoLink
		{
			get
			{
				WebUtility.UrlEncode(Name.Trim());
				WebUtility.UrlEncode(Address.Trim());
				// Invariant formatting keeps "." as the decimal separator in every culture, e.g.
				// google.navigation:q=40.1,-75.2.
				return FormattableString.Invariant($"google.navigation:q={Latitude},{Longitude}");
			}
		}

		public string AppleGeoLink
		{
			get
			{
				WebUtility.UrlEncode(Name.Trim());
				string address = WebUtility.UrlEncode(Address.Trim());
				// The URL-encoded address becomes the query and the coordinates become sll.
				return FormattableString.Invariant($"http://maps.apple.com/?q={address}&sll={Latitude},{Longitude}");
			}
		}

		public double Distance
		{
			get
			{
				if (_distance == null)
				{
					double distance = 0;
					double.TryParse(_item.GetProperty(PharmacySearchResponse.SearchMapping.Distance)?.ToString(), out distance);
					_distance = distance;
				}
				return _distance.Value;
			}
			set
			{
				_distance = value;
			}
		}

        public double DistanceInMiles
        {
            get
            {
                // The factor converts kilometres to miles: 10 gives 6.21371192.
                return Distance * 0.621371192;
            }
        }
    }

    public class SearchLocation
	{
		private JObject _item;
		private double? _latitude;
		private double? _longitude;
		private double? _radius;

		/// <summary>
		/// Coordinates 0,0 with radius 20 are set up front, so the empty JObject is never read.
		/// </summary>
		public SearchLocation()
		{
			_item = new JObject();
			_longitude = 0;
			_latitude = 0;
			_radius = 20;
		}

		/// <summary>
		/// Here all three backing fields start null, so each value is read from the JSON on first
		/// access.
		/// </summary>
		public SearchLocation(JObject item)
		{
			_item = item;
		}

		public double Latitude
		{
			get
			{
				if (_latitude == null)
				{
					_latitude = _item.GetProperty("latitude").ToDouble();
				}
				return _latitude.Value;
			}
			set
			{
				_latitude = value;
			}
		}

		public double Longitude
		{
			get
			{
				if (_longitude == null)
				{
					_longitude = _item.GetProperty("longitude").ToDouble();
				}
				return _longitude.Value;
			}
			set
			{
				_longitude = value;
			}
		}

		public double Radius
		{
			get
			{
				if (_radius == null)
				{
					_radius = _item.GetProperty("radius").ToDouble();
				}
				return _radius.Value;
			}
			set
			{
				_radius = value;
			}
		}
    }
}
