using Android.Content;

namespace EltaTo.Droid.Helpers
{
    public static class Resource
    {
        #region Public methods

        /// <summary>
        /// Gets the image identifier.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="imageName">Name of the image.</param>
        /// <returns></returns>
        public static int GetImageId(Context context, string imageName)
        {
            // GetIdentifier returns 0 when no drawable has this name in the app package.
            return context.Resources.GetIdentifier(imageName, "drawable", context.PackageName);
        }

        #endregion Public methods
    }
}
