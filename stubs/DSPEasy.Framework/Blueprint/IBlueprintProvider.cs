// Stand-in for the DSPEasy.Framework assembly (blueprint provider contract), which cannot be had
// here: a small working replacement written from its callers.
using System.IO;

namespace DSPEasy.Framework.Blueprint
{
    /// <summary>Writes and reads one building type's parameters in a blueprint.</summary>
    public interface IBlueprintProvider
    {
        int ProtoId { get; }
        int Version { get; }
        void Write(PlanetFactory factory, int entityId, BinaryWriter writer);
        void Read(PlanetFactory factory, int entityId, BinaryReader reader, int version);
    }
}
