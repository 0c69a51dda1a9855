namespace Flashback.Entities.Old
{
    /// <summary>
    /// An address of a document of the old (V2) model.
    /// </summary>
    public interface ILocator
    {
        string Value { get; }
    }
}
