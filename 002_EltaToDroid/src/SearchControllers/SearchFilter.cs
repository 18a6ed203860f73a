using System;
using Android.Widget;
using Java.Lang;
using EltaTo.Models;
using Android.Runtime;
using Android.Text;
using Android.Graphics;
using Android.Text.Style;
using EltaTo.Droid.Models;
using EltaTo.Extensions;

namespace EltaTo.Droid.SearchControllers 
{	
	/// <summary>
	/// Search filter class to implement how to filter and display search items in autocomplete view
	/// </summary>
	public class SearchFilter : Filter 
	{
		/// <summary>
		/// Null after Destroy or after construction from a Java handle; every use checks for null
		/// first.
		/// </summary>
		public SearchSource SearchAdapter { get; set; }

		/// <summary>
		/// Search filter constructor
		/// Initialize the search adapter class to be used for filtering
		/// </summary>
		/// <param name="adapter">Search adapter.</param>
		public SearchFilter (SearchSource adapter) : base()
		{
			SearchAdapter = adapter;
		}

		public SearchFilter(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
		{
			SearchAdapter = null;
		}

		/// <summary>
		/// Conduct all search filtering
		/// </summary>
		/// <param name="constraint">Constraint.</param>
		protected override FilterResults PerformFiltering (ICharSequence constraint)
		{
			FilterResults filterResults = new FilterResults();  
			JavaList<SearchResult> javaList = new JavaList<SearchResult>();
			// Empty input shows the saved searches, most frequent first, instead of querying the
			// server.
			if(constraint == null || constraint.Length() == 0)
			{
				if (Settings.Current.IsSavingSearch && SearchAdapter != null)
				{
					javaList = new JavaList<SearchResult>();							
					var savedWords = SearchAdapter.SavedSearchWords;
					if (savedWords != null && savedWords.Count > 0)
					{
						// Sorts the adapter's list in place, so the adapter sees the new order as
						// well.
						savedWords.Sort(
							(x, y) => {
								return y.Count.CompareTo(x.Count); });

						foreach (UserSearchWord savedWord in savedWords)
						{
							javaList.Add(new SearchResult
							{
								IsHeader = false,
								Title = savedWord.Word,
								Url = !savedWord.Url.IsEmpty() ? savedWord.Url : WebApplication.GetSearchPageUrl(savedWord.Word),
								IsAuxiliary = false
							});
						}
					}
					filterResults.Values = javaList;
					filterResults.Count = javaList.Count;
				}
				else
				{
					filterResults.Values = null;
					filterResults.Count = 0;
				}
			}
			else
			{
				// Blocks until the search finishes. A failed or superseded search gives an empty
				// object, and so no rows.
				var searchResult = new WebSearchResult(WebApi.Web.FindAsync(constraint.ToString()).Result);
				if (searchResult != null && searchResult.Results != null)
				{
					foreach (WebSearchResultSection resultSection in searchResult.Results)
					{
						if (resultSection.Items != null && resultSection.Items.Count > 0)
						{
							// A section heading is added only when the section has items.
							if (!resultSection.Heading.IsEmpty())
								javaList.Add(new SearchResult { IsHeader = true, HeaderTitle = resultSection.Heading });
							foreach (WebSearchResultItem searchResultItem in resultSection.Items)
							{
								SpannableStringBuilder sringBuilder = new SpannableStringBuilder(searchResultItem.Title);
								// Bolds the first case-insensitive match of the query, e.g. query
								// "asp" in "Aspirin" bolds characters 0 to 3.
								int start = searchResultItem.Title.IndexOf(searchResult.Query, StringComparison.OrdinalIgnoreCase);
								int end = start + searchResult.Query.Length;
								if (start >= 0)
									sringBuilder.SetSpan(new StyleSpan(TypefaceStyle.Bold), start, end, SpanTypes.ExclusiveExclusive);
								javaList.Add(new SearchResult
								{
									IsHeader = false,
									Title = searchResultItem.Title,
									TitleText = sringBuilder,
									Subtitle = searchResultItem.Subtitle,
									Url = searchResultItem.Url,
									IsAuxiliary = searchResultItem.IsAuxiliary
								});
							}
						}
					}
				}
				filterResults.Values = javaList;
				filterResults.Count = javaList.Count;
			}
			return filterResults;  
		}

		/// <summary>
		/// When the filtering is complete, update the array adapter's dataset
		/// </summary>
		/// <param name="constraint">Constraint.</param>
		/// <param name="results">Results.</param>
		protected override void PublishResults (ICharSequence constraint, FilterResults results)
		{
			if (SearchAdapter != null)
			{
				// Empty results leave the previous suggestions on screen rather than clearing the
				// list.
				if (results == null || results.Count == 0) { return; }
				SearchAdapter.SearchResults = (JavaList<SearchResult>)results.Values;
				SearchAdapter.NotifyDataSetChanged();
			}
		}

		public void Destroy()
		{            
			SearchAdapter = null;
		}
	}
}
