/*
 * Abstracts writing one text message to a log, so the sink can be swapped.
 */
namespace EVOLVE75_Part.Helpers
{
    public interface ILogger
    {
        void Write(string message);
    }
}
