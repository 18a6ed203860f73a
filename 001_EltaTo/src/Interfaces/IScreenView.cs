namespace EltaTo.Interfaces
{
    /// <summary>
    /// Access to the screen name.
    /// </summary>
    public interface IScreenView
    {
        /// <summary>
        /// Gets the name of the screen.
        /// </summary>
        /// <value>The name of the screen.</value>
        string ScreenName { get; }
    }
}
