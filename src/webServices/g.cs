/*
 * g is the name the callers use for the shared globals and helpers of ValrovanUtilities.
 */
namespace webServices
{
    public class g : ValrovanUtilities
    {
    }
}
