namespace EltaTo.Interfaces
{
    /// <summary>
    /// Represents a business entity.
    /// </summary>
    public interface IBusinessEntity
    {
        /// <summary>
        /// Gets or sets the entity id.
        /// </summary>
        /// <value>The id.</value>
        int Id { get; set; }
    }
}
