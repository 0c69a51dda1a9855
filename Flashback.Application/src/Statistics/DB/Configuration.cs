/*
 * Stored row holding the salt used when hashing locators.
 */
namespace Flashback.Application.Statistics.DB
{
    public class Configuration
    {
        public long Id { get; set; }
        public string Salt { get; set; }
    }
}
