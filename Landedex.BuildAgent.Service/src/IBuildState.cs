/*
 * String storage keyed by name, plus a Cleanup call.
 */
namespace Landedex.BuildAgent.Service
{
    public interface IBuildState
    {
        string GetValue(string name);

        void SetValue(string name, string value);

        void Cleanup();
    }
}
