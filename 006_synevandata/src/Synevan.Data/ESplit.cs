namespace Synevan.Data
{
    using Synevan.Localize;
   
    /// <summary>Enumeration of distribution approach of number of threats.</summary>
    public enum ESplit
    {
        /// <summary>Number of threats to be collected and to have one element from the collection.</summary>
        No = 0,
        /// <summary>Number of threats to be collected and to have all elements from the collection.</summary>
        Element = 1,
        /// <summary>Number of threats to be collected as sectors and each thread has one element.</summary>
        Sector = 2,
        /// <summary>
        /// Copy, Share and Split continue after Sector as 3, 4 and 5.
        /// </summary>
        Copy,
        Share,
        Split
    }
}
