// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Machining
{
    /// <summary>The project's tools by tool id.</summary>
    public partial class MachiningToolHouse : Dictionary<int, IMachiningTool>
    {
    }
}

namespace Hi.MachiningProcs
{
    using Hi.Machining;

    public partial class MachiningProject
    {
        /// <summary>The project's tool house, or null.</summary>
        public MachiningToolHouse? MachiningToolHouse { get; set; }
    }

    public partial class LocalProjectService
    {
        /// <summary>The open project's tool house (one storage with <see cref="MachiningProject.MachiningToolHouse"/>), or null.</summary>
        public MachiningToolHouse? MachiningToolHouse
        {
            get => MachiningProject?.MachiningToolHouse;
            set
            {
                if (MachiningProject is { } project)
                    project.MachiningToolHouse = value;
            }
        }
    }
}
