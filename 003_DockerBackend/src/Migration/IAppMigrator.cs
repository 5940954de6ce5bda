/*
 * Declares the migration entry point, and its ImplementedBy attribute names AppMigrator as the
 * implementing class.
 */
using Docker.Core.Di;

namespace Docker.Backend.Migration
{
    [ImplementedBy(typeof(AppMigrator))]
    public interface IAppMigrator
    {
        void Migrate();
    }
}
