namespace Flashback.Entities.DataContext
{
    /// <summary>
    /// An entity whose creation and last change are stamped before each save.
    /// </summary>
    public interface IChangeTrackable
    {
        ChangeInfo CreationInfo { get; set; }

        ChangeInfo LastChangeInfo { get; set; }
    }
}
