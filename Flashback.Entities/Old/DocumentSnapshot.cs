namespace Flashback.Entities.Old
{
    /// <summary>
    /// A snapshot of the old (V2) model.
    /// </summary>
    public class DocumentSnapshot
    {
        public bool IsAutoRecorded { get; set; }
    }
}
