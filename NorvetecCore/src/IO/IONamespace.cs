namespace Norvetec.Core.IO
{
    /// <summary>
    /// Norvetec.Core.IO holds no API; this empty type only makes the namespace exist so the
    /// plugins' `using Norvetec.Core.IO;` compiles.
    /// </summary>
    internal static class IONamespace
    {
    }
}
