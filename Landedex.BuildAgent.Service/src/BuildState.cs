/*
 * Implements IBuildState with members that keep nothing: GetValue returns null for every name, and
 * SetValue and Cleanup have no effect.
 */
using Landedex.BuildAgent.Models;
using Microsoft.Extensions.Configuration;

namespace Landedex.BuildAgent.Service
{
    public class BuildState : IBuildState
    {
        public string GetValue(string name)
        { return null;  }
        public void SetValue(string name, string value)
        { }
        public void Cleanup()
        {  }
    }
}
