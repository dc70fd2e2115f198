namespace GTPPersistence.Repositories
{
    /// <summary>
    /// Tells listeners that entities of one type changed: Operation is "Add", "Update", "Delete",
    /// "ClearAll" or "Load" (the type's collection was read again from the database).
    /// </summary>
    public class EntityTypeChangedEventArgs : EventArgs
    {
        public Type EntityType { get; set; }
        public string Operation { get; set; }
    }
}
