/*
 * Identifies the pages Inventory.Read can produce rows for.
 */
namespace Purgo;

enum Page
{
    Disk,
    Apps,
    Leftovers,
    LargeFiles,
    Startup,
    Activity
}
