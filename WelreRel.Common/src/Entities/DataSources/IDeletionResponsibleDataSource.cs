namespace WelreRel.Common.Entities.DataSources
{
    /// <summary>
    /// Implemented by DataSources that has a responsibility to delete the data that has been read.
    /// </summary>
    public interface IDeletionResponsibleDataSource
    {
        /// <summary>
        /// Gets or Sets whether the data should be deleted when it has been read.
        /// </summary>
        bool DeleteWhenRead { get; set; }
    }
}
