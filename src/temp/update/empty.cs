/*
 * Declares an internal class with no members under the TRobot.temp.update namespace.
 */
namespace TRobot.temp.update
{
    class empty
    {
    }
}
