namespace Flashback.Common
{
    /// <summary>
    /// A settings object that the configuration manager keeps, saves and reports changes of.
    /// </summary>
    public interface ISettingsBase
    {
        ISettingsBase Clone();
    }
}
