namespace GTP.Helpers
{
    /// <summary>
    /// How an offering relates to a child's online wishes.
    /// </summary>
    public enum OfferingWishRelation
    {
        None,
        FirstWish,
        SecondWish,
        ThirdWish
    }
}
