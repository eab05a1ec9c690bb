/*
 * Names the code stored in ActivityLog.ActivityType for a view.
 */
namespace Garmerio.Core.Models.Logging
{
    public enum Activity
    {
        View = 3
    }
}
