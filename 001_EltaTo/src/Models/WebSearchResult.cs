/*
 * Wraps a web search response JObject in three lazily parsed layers: result, sections and items.
 * Key names come from the configured search mapping, which SearchMapping fetches on every access,
 * so configuration must be loaded before any property is read. Results keeps only sections that
 * have at least one item, and Items drops items whose Ignore is true, so the first read of Results
 * parses the whole tree. Each property caches its first result, and setters replace the cache.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using EltaTo.Extensions;
using EltaTo.Managers;

namespace EltaTo.Models
{
	[Preserve(AllMembers = true)]
	public class WebSearchResult
	{
		private int? _count;
		private List<WebSearchResultSection> _results;
		private string _query;
		private JObject _result;

		public WebSearchResult()
		{
			_result = new JObject();
		}

		public WebSearchResult(JObject result)
		{
			_result = result;
		}

		public static SearchApiMapping SearchMapping
		{
			get
			{
				return ConfigurationManager.Current.Config.Api.Search.Mapping;
			}
		}

		public string Query
		{
			get
			{
				if (_query == null)
				{
					// A missing query is cached as "", so the JSON is not read again.
					_query = _result.GetProperty(SearchMapping.Query)?.ToString() ?? "";
				}
				return _query;
			}
		}

		public int Count
		{
			get
			{
				if (_count == null)
				{
					// Read straight from the response, independent of how many sections or items
					// Results keeps.
					_count = _result.GetProperty(SearchMapping.Count).ToInt();
				}
				return _count.Value;
			}
		}

		public List<WebSearchResultSection> Results
		{
			get
			{
				if (_results == null)
				{
					_results = new List<WebSearchResultSection>();
					// A missing or non-array value leaves the list empty.
					var results = _result.GetProperty(SearchMapping.Section.Results) as JArray;
					if (results != null)
					{
						foreach (JToken item in results)
						{
							var section = new WebSearchResultSection(item as JObject);
							// Reading Items here also applies the Ignore filter. For example, of
							// three sections where one has only ignored items, Results holds two.
							if (section.Items.Count > 0)
							{
								_results.Add(section);
							}
						}
					}
				}
				return _results;
			}
			set
			{
				_results = value;
			}
		}
	}

	public class WebSearchResultSection
	{
		private List<WebSearchResultItem> _items;
		private string _heading;
		private JObject _section;

		public WebSearchResultSection()
		{
			_section = new JObject();
		}

		public WebSearchResultSection(JObject section)
		{
			_section = section;
		}

		public string Heading
		{
			get
			{
				if (_heading == null)
				{
					_heading = _section.GetProperty(WebSearchResult.SearchMapping.Section.Heading)?.ToString();
				}
				return _heading;
			}
			set
			{
				_heading = value;
			}
		}

		public List<WebSearchResultItem> Items
		{
			get
			{
				if (_items == null)
				{
					_items = new List<WebSearchResultItem>();
					// A missing or non-array value leaves the list empty.
					var items = _section.GetProperty(WebSearchResult.SearchMapping.Section.Items) as JArray;
					if (items != null)
					{
						foreach (JToken item in items)
						{
							var searchResult = new WebSearchResultItem(item as JObject);
							if (!searchResult.Ignore)
							{
								_items.Add(searchResult);
							}
						}
					}
				}
				return _items;
			}
			set
			{
				_items = value;
			}
		}
	}

	public class WebSearchResultItem
	{
		private JObject _item;
		private bool? _ignore;
		private bool? _isAuxiliary;
		private string _subtitle;
		private string _title;
		private string _url;

		public WebSearchResultItem()
		{
			_item = new JObject();
		}

		public WebSearchResultItem(JObject item)
		{
			_item = item;
		}

		public string Title
		{
			get
			{
				if (_title == null)
				{
					_title = _item.GetProperty(WebSearchResult.SearchMapping.Item.Title)?.ToString();
				}
				return _title;
			}
			set
			{
				_title = value;
			}
		}

		public string Subtitle
		{
			get
			{
				if (_subtitle == null)
				{
					_subtitle = _item.GetProperty(WebSearchResult.SearchMapping.Item.Subtitle)?.ToString();
				}
				return _subtitle;
			}
			set
			{
				_subtitle = value;
			}
		}

		public string Url
		{
			get
			{
				if (_url == null)
				{
					_url = _item.GetProperty(WebSearchResult.SearchMapping.Item.Url)?.ToString();
				}
				return _url;
			}
			set
			{
				_url = value;
			}
		}

		public bool IsAuxiliary
		{
			get
			{
				if (_isAuxiliary == null)
				{
					// Parsed once through ToBool and then cached.
					_isAuxiliary = _item.GetProperty(WebSearchResult.SearchMapping.Item.AuxiliaryLink).ToBool();
				}
				return _isAuxiliary.Value;
			}
			set
			{
				_isAuxiliary = value;
			}
		}

		public bool Ignore
		{
			get
			{
				if (_ignore == null)
				{
					_ignore = false;
					// An item is ignored when any mapping entry with a non-null value finds the
					// same string at its key in the item. The comparison is ordinal and
					// case-sensitive. Example: an entry type=ad ignores items whose type is "ad"
					// but not "Ad". Entries with a null value are skipped.
					foreach (KeyValuePair<string, object> item in WebSearchResult.SearchMapping.Item.IgnoreItemAttributes)
					{
						if (item.Value != null)
						{
							var value = _item.GetProperty(item.Key);
							if (value != null && value.ToString().Equals(item.Value.ToString()))
							{
								_ignore = true;
								break;
							}
						}
					}
				}
				return _ignore.Value;
			}
			set
			{
				_ignore = value;
			}
		}
	}
}
