namespace Flashback.Common
{
    /// <summary>
    /// A long-running part of the program that the host starts after composition and stops on exit.
    /// </summary>
    public interface IService
    {
        void Start();

        void Stop();
    }
}
