/*
 * Holds one tile's label, icon and new-marker views, kept on the row's Tag for reuse.
 */
using Android.Views;
using Android.Widget;
using Java.Lang;

namespace EltaTo.Droid.Models
{
    public class TileViewHolder : Object
    {
        public TextView TileDescription { get; set; }

        public ImageView TileImage { get; set; }

        public ImageView TileNewIcon { get; set; }
    }
}
