namespace Flashback.Application
{
  using Flashback.Common;

  public interface IResearchUpdater : IService
  {
  }
}
