// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.NcParsers.Dependencys;

namespace Hi.NcParsers.Dependencys
{
    /// <summary>A table or setting the NC runner depends on.</summary>
    public interface INcDependency
    {
    }

    public partial class HardNcEnv : INcDependency { }
}

namespace Hi.NcParsers
{
    /// <summary>The soft NC controller that reads the NC program.</summary>
    public partial class SoftNcRunner
    {
        private readonly List<INcDependency> _dependencies = [];

        /// <summary>The live dependency tables the runner reads: edits to them are edits of the runner.</summary>
        public List<INcDependency> GetEffectiveNcDependencyList() => _dependencies;
    }
}
