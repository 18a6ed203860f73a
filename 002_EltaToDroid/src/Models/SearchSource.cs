/*
 * Feeds a filterable list of search results in which each item flags itself as a section header or
 * a selectable result, so row type and enabled state come from the item rather than its position.
 * SearchResults holds the rows in a JavaList. The lazily created SearchFilter is given this
 * adapter, and Destroy tears that filter down. Header rows show HeaderTitle, and result rows show
 * Title and Subtitle. A formatted TitleText, when set, overrides the plain title.
 */
using Android.Runtime;
using System.Collections.Generic;
using System;
using Android.Widget;
using EltaTo.Droid.SearchControllers;
using Android.Views;
using EltaTo.Models;

namespace EltaTo.Droid.Models
{
    public class SearchSource : BaseAdapter<SearchResult>, IFilterable
    {
        private const int TYPE_HEADER = 0;
        private const int TYPE_RESULT = 1;

        private SearchFilter _filter;

        public override int Count => SearchResults.Count;

        public override int ViewTypeCount => 2;

        public List<UserSearchWord> SavedSearchWords { set; get; }

        public override SearchResult this[int position]
        {
            get
            {
                // Positions at or beyond Count yield null after a console message instead of
                // throwing.
                if (position < Count)
                {
                    return SearchResults[position];
                }
                Console.WriteLine("Invalid Search Result position");
                return null;
            }
        }

        public SearchSource()
        {
            SearchResults = new JavaList<SearchResult>();
            SavedSearchWords = new List<UserSearchWord>();
        }
        
        public override long GetItemId(int position) => position;

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            int type = GetItemViewType(position);
            View view = convertView;
            TextView description;
            TextView subTitle;
            // The item is fetched before inflation because both the view type and the bound text
            // come from it.
            var result = this[position];
            if (view == null)
            {
                var inflater = LayoutInflater.From(parent.Context);
                if (type == TYPE_HEADER)
                {
                    view = inflater.Inflate(Resource.Layout.SearchHeader, parent, false);
                    description = view.FindViewById<TextView>(Resource.Id.txtHeaderLabel);

                    view.Tag = new SearchViewHolder
                    {
                        Description = description
                    };
                }
                else
                {
                    view = inflater.Inflate(Resource.Layout.SearchResult, parent, false);
                    description = view.FindViewById<TextView>(Resource.Id.txtLabel);
                    subTitle = view.FindViewById<TextView>(Resource.Id.txtSubTitleLabel);
                    view.Tag = new SearchViewHolder
                    {
                        Description = description,
                        SubTitle = subTitle
                    };
                }
            }
            var holder = (SearchViewHolder)view.Tag;

            if (type == TYPE_HEADER)
            {
                // Null titles are bound as empty strings so a recycled row never keeps text from
                // its previous item.
                holder.Description.Text = result.HeaderTitle ?? "";
            }
            else
            {
                holder.Description.Text = result.Title ?? "";
                holder.SubTitle.Text = result.Subtitle ?? "";
                if (result.TitleText != null)
                {
                    // Applied after the plain title so styled spans, when present, replace the
                    // text just set.
                    holder.Description.TextFormatted = result.TitleText;
                }
            }

            return view;
        }

        public override int GetItemViewType(int position) => this[position].IsHeader ? TYPE_HEADER : TYPE_RESULT;

        /// <summary>
        /// Returning false makes the list consult IsEnabled per row, where header rows are reported
        /// as not clickable.
        /// </summary>
        public override bool AreAllItemsEnabled() => false;

        public override bool IsEnabled(int position) => !this[position].IsHeader;

        public JavaList<SearchResult> SearchResults { set; get; }

        public Filter Filter
        {
            get
            {
                if (_filter == null)
                {
                    // Created on first access and then reused, so every caller shares one filter
                    // tied to this adapter.
                    _filter = new SearchFilter(this);
                }
                return _filter;
            }
        }

        public void Destroy()
        {
            // The filter is destroyed, its Java peer disposed, and the field cleared, so a later
            // Filter access builds a fresh one.
            _filter?.Destroy();
            _filter?.Dispose();
            _filter = null;
        }
    }

    public class SearchViewHolder : Java.Lang.Object
    {
        public TextView Description { set; get; }

        public TextView SubTitle { set; get; }
    }

    public class SearchResult : Java.Lang.Object
    {
        public bool IsHeader { set; get; }
        public string HeaderTitle { set; get; }
        public string Title { set; get; }
        public Android.Text.SpannableStringBuilder TitleText { set; get; }
        public string Subtitle { set; get; }
        public string Url { set; get; }
        
        public bool IsAuxiliary { set; get; }

        public override string ToString() => Title;
    }
}
