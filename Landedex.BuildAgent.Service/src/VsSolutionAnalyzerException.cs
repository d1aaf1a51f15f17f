using System;

namespace Landedex.BuildAgent.Service
{
    /// <summary>
    /// The build folder holds no solution or project to build, or more than one.
    /// </summary>
    public class VsSolutionAnalyzerException : Exception
    {
        public VsSolutionAnalyzerException(string message) : base(message)
        {
        }
    }
}
