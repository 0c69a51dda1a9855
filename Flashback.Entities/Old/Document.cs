namespace Flashback.Entities.Old
{
    /// <summary>
    /// A document of the old (V2) model; only passed around in signatures.
    /// </summary>
    public class Document
    {
    }
}
