/*
 * Supplies the ISignalrClient that the controllers fetch lazily on first use.
 */
namespace Landedex.BuildAgent.Service
{
    public interface ISignalrClientFactory
    {
        ISignalrClient GetClient();
    }
}
