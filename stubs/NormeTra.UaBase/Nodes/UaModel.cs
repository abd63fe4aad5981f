// Stand-in for the SDK base (NormeTra.UaModel): the namespace that 16 model files of the server import; they use none of its types.
namespace NormeTra.UaModel
{
    /// <summary>
    /// Makes the namespace exist so that the files importing it compile. The model classes, their
    /// attributes and the mapper they use all live in NormeTra.UaBase and NormeTra.UaServer.
    /// </summary>
    internal static class UaModelNamespace
    {
    }
}
